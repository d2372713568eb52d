/*
 * A risk source is a Guid-keyed aggregate with a creation time and a CascadeId. Its SectionID is a
 * non-nullable Guid, so every row names a section.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.RiskSources;

/// <summary>风险源 / 危大工程: a risk source or dangerous work of a section.</summary>
public class RiskSource : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public Guid SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string RiskSourceNumber { get; set; }
    public string RiskSourceName { get; set; }
    public string RiskSourceType { get; set; }
    public string RiskSourceStatus { get; set; }
    /// <summary>
    /// FlagDangerousProject, FlagExtraDangerous and FlagFinish are separate bools, and each reads
    /// false until it is set.
    /// </summary>
    public bool FlagDangerousProject { get; set; }
    public bool FlagExtraDangerous { get; set; }
    public bool FlagFinish { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public string ManagementCompany { get; set; }
    public string Remarks { get; set; }
    public DateTime CreationTime { get; set; }
}
