/*
 * A location as a table row: number, name, section by id and short name, type and status.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Locations.Dtos;

public class LocationTableDto : EntityDto<Guid>
{
    public string LocationNumber { get; set; }
    public string LocationName { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string LocationType { get; set; }
    public string LocationStatus { get; set; }
}
