/*
 * Stores one work record: its number, a nullable contacter link with a copied name, the owning
 * CascadeId and the creation time.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.DutyInfoWorks;

/// <summary>工作履职信息: a person's work record.</summary>
public class DutyInfoWork : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string DutyInfoWorkNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
