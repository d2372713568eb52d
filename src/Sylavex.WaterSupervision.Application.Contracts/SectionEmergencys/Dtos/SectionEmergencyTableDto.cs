/*
 * A table row for a section emergency record: its Id, its number and the section number.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionEmergencys.Dtos;

public class SectionEmergencyTableDto : EntityDto<Guid>
{
    public string SectionEmergencyNumber { get; set; }
    public string SectionNumber { get; set; }
}
