using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RectificationNotices.Dtos;

public class RectificationNoticeDto : EntityDto<Guid>
{
    public string RectificationNoticeNumber { get; set; }
    public string RectificationNoticeName { get; set; }
    public string CascadeId { get; set; }
    public Guid? SectionID { get; set; }
    public string SectionNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>下发日期: the day the notice was issued, which the exports select by.</summary>
    public DateTime? RectificationNoticeDate { get; set; }
}
