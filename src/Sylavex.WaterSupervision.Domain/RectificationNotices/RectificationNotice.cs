using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.RectificationNotices;

/// <summary>整改通知: a rectification notice.</summary>
public class RectificationNotice : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string RectificationNoticeNumber { get; set; }
    public string RectificationNoticeName { get; set; }
    public string CascadeId { get; set; }
    public Guid? SectionID { get; set; }
    public string SectionNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>下发日期: the day the notice was issued, which the exports select by.</summary>
    public DateTime? RectificationNoticeDate { get; set; }
    public DateTime CreationTime { get; set; }
}
