/*
 * Stores one certificate record as a Guid-keyed aggregate: a nullable link to a contacter plus a
 * copy of the name, the certificate with its type and state as strings, and the owning CascadeId.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.DutyInfoOccupationals;

/// <summary>职业资格履职信息: a person's occupational certificate.</summary>
public class DutyInfoOccupational : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string DutyInfoOccupationalNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string Occupational { get; set; }
    public string OccupationalType { get; set; }
    public string CertState { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
