/*
 * A pick-list item for a section holiday: its Id, its number and the section number.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionHolidays.Dtos;

public class SectionHolidaySelectDto : EntityDto<Guid>
{
    public string SectionHolidayNumber { get; set; }
    public string SectionNumber { get; set; }
}
