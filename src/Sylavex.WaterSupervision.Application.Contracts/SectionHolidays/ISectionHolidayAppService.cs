/*
 * Section holiday records get ABP's generic CRUD contract, and create and update share one DTO.
 */
using Sylavex.WaterSupervision.SectionHolidays.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.SectionHolidays;

public interface ISectionHolidayAppService : ICrudAppService<SectionHolidayDto, Guid, GetInputDto, CreateUpdateSectionHolidayDto, CreateUpdateSectionHolidayDto>
{
}
