/*
 * The returned shape of a section holiday record: the input's fields plus the Id from EntityDto.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionHolidays.Dtos;

public class SectionHolidayDto : EntityDto<Guid>
{
    public string SectionHolidayNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
}
