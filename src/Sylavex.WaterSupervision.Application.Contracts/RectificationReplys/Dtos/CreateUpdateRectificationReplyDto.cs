/*
 * Input for creating or updating a rectification reply, linking its notice and inspection by
 * number and its section by an optional id.
 */
namespace Sylavex.WaterSupervision.RectificationReplys.Dtos;

public class CreateUpdateRectificationReplyDto
{
    public string RectificationReplyNumber { get; set; }
    public string RectificationNoticeNumber { get; set; }
    public string SupervisionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string Remarks { get; set; }
}
