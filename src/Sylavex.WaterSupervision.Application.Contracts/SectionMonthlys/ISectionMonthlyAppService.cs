/*
 * Section monthly figures get ABP's generic CRUD contract, and create and update share one DTO.
 */
using Sylavex.WaterSupervision.SectionMonthlys.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.SectionMonthlys;

public interface ISectionMonthlyAppService : ICrudAppService<SectionMonthlyDto, Guid, GetInputDto, CreateUpdateSectionMonthlyDto, CreateUpdateSectionMonthlyDto>
{
}
