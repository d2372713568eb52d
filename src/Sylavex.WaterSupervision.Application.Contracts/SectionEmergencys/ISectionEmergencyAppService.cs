/*
 * Section emergency records get ABP's generic CRUD contract, and create and update share one DTO.
 */
using Sylavex.WaterSupervision.SectionEmergencys.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.SectionEmergencys;

public interface ISectionEmergencyAppService : ICrudAppService<SectionEmergencyDto, Guid, GetInputDto, CreateUpdateSectionEmergencyDto, CreateUpdateSectionEmergencyDto>
{
}
