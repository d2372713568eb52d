/*
 * Stores one expert as a Guid-keyed aggregate with name, mobile, type, field and company short
 * name as strings; unlike the duty records, it has no contacter id link.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Experts;

/// <summary>专家: an expert.</summary>
public class Expert : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string ExpertNumber { get; set; }
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
    public string ContacterType { get; set; }
    public string Field { get; set; }
    public string CompanyNameShort { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
