/*
 * Declares the Company CRUD service: get, list by GetInputDto, create, update and delete.
 */
using Sylavex.WaterSupervision.Companys.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Companys;

public interface ICompanyAppService : ICrudAppService<CompanyDto, Guid, GetInputDto, CreateUpdateCompanyDto, CreateUpdateCompanyDto>
{}
