/*
 * A holiday duty record is a Guid-keyed aggregate with a creation time and a CascadeId, linked to
 * its section by SectionNumber text and a nullable SectionID.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.SectionHolidays;

/// <summary>标段节假日值守: a section's holiday duty record.</summary>
public class SectionHoliday : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string SectionHolidayNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
