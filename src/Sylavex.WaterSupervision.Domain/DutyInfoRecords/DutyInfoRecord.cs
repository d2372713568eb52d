/*
 * Stores one duty record that ties a contacter to an inspection, a section and a hazard. Each link
 * is a nullable id plus a copied number, name or date, alongside the hazard's type and level
 * strings and the owning CascadeId.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.DutyInfoRecords;

/// <summary>履职记录: a person's duty record for a hazard (penalty or not).</summary>
public class DutyInfoRecord : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string DutyInfoRecordNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public Guid? SupervisionID { get; set; }
    public string SupervisionNumber { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionLevel { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public Guid? HazardId { get; set; }
    public string HazardNumber { get; set; }
    public string HazardName { get; set; }
    public string HazardType { get; set; }
    public string HazardLevel { get; set; }
    /// <summary>
    /// A plain bool, so it defaults to false when unset.
    /// </summary>
    public bool FlagPenalty { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
