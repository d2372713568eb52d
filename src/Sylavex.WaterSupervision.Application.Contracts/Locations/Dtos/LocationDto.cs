/*
 * A location within a section as the services return it: the section by nullable id and short
 * name, then the location's number, name, type, status, WaterManagementInformationShort and
 * remarks.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Locations.Dtos;

public class LocationDto : EntityDto<Guid>
{
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string LocationNumber { get; set; }
    public string LocationName { get; set; }
    public string LocationType { get; set; }
    public string LocationStatus { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public string Remarks { get; set; }
}
