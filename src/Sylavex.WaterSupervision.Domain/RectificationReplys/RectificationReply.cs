/*
 * A reply is a Guid-keyed aggregate with a creation time and a CascadeId. It refers to its notice
 * and its inspection by number strings (RectificationNoticeNumber, SupervisionNumber) rather than
 * by id, and to its section by a nullable SectionID.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.RectificationReplys;

/// <summary>整改回复: the reply to a rectification notice.</summary>
public class RectificationReply : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string RectificationReplyNumber { get; set; }
    public string RectificationNoticeNumber { get; set; }
    public string SupervisionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string Remarks { get; set; }
    public DateTime CreationTime { get; set; }
}
