/*
 * SectionNewContacter records get ABP's generic CRUD contract, and create and update share one
 * DTO.
 */
using Sylavex.WaterSupervision.SectionNewContacters.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.SectionNewContacters;

public interface ISectionNewContacterAppService : ICrudAppService<SectionNewContacterDto, Guid, GetInputDto, CreateUpdateSectionNewContacterDto, CreateUpdateSectionNewContacterDto>
{}
