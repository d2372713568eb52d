namespace Sylavex.WaterSupervision.RectificationNotices.Dtos;

public class CreateUpdateRectificationNoticeDto
{
    public string RectificationNoticeNumber { get; set; }
    public string RectificationNoticeName { get; set; }
    public string CascadeId { get; set; }
}
