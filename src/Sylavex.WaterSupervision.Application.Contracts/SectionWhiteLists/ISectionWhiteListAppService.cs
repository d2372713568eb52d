/*
 * SectionWhiteList records get ABP's generic CRUD contract, with CreateUpdateSectionWhiteListDto
 * as both the create and the update input.
 */
using Sylavex.WaterSupervision.SectionWhiteLists.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.SectionWhiteLists;

public interface ISectionWhiteListAppService : ICrudAppService<SectionWhiteListDto, Guid, GetInputDto, CreateUpdateSectionWhiteListDto, CreateUpdateSectionWhiteListDto>
{}
