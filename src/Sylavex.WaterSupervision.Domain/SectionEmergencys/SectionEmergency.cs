/*
 * An emergency record is a Guid-keyed aggregate with a creation time and a CascadeId, linked to
 * its section by SectionNumber text and a nullable SectionID.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.SectionEmergencys;

/// <summary>标段应急: a section's emergency record.</summary>
public class SectionEmergency : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string SectionEmergencyNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
