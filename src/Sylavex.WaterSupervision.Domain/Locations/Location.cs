/*
 * A location is one point on a section, stored as a Guid-keyed aggregate with a creation time and
 * a CascadeId. It names its section by a nullable SectionID, so it may have none, and it also
 * carries FullSectionNameShort and WaterManagementInformationShort as plain strings.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Locations;

/// <summary>点位: a location on a section.</summary>
public class Location : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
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
    public DateTime CreationTime { get; set; }
}
