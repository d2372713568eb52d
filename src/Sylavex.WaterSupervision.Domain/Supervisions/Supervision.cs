/*
 * An inspection is a Guid-keyed aggregate with a creation time and a CascadeId. Its SectionID is a
 * non-nullable Guid, while SupervisionDate is nullable and may be left empty.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Supervisions;

/// <summary>检查: an inspection of a section.</summary>
public class Supervision : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public Guid SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string SupervisionNumber { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionTopic { get; set; }
    public string SupervisionSubTopic { get; set; }
    public string SupervisionType { get; set; }
    public string SupervisionLevel { get; set; }
    public bool FlagDuty { get; set; }
    /// <summary>
    /// HazardSum, HazardImmediateReformSum, HazardLimitReformSum and ReplySum are plain ints that
    /// this class stores but never computes, and they read zero until set.
    /// </summary>
    public int HazardSum { get; set; }
    public int HazardImmediateReformSum { get; set; }
    public int HazardLimitReformSum { get; set; }
    public int ReplySum { get; set; }
    public string Remarks { get; set; }
    public DateTime CreationTime { get; set; }
}
