/*
 * A hazard as a table row: number and name, supervision number, section by id and short name,
 * hazard type and level.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Hazards.Dtos;

public class HazardTableDto : EntityDto<Guid>
{
    public string HazardNumber { get; set; }
    public string HazardName { get; set; }
    public string SupervisionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string HazardType { get; set; }
    public string HazardLevel { get; set; }
}
