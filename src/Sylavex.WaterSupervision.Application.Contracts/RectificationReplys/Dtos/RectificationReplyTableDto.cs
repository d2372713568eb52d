/*
 * One rectification reply as a table row: the reply, its notice and inspection numbers, and an
 * optional section id.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RectificationReplys.Dtos;

public class RectificationReplyTableDto : EntityDto<Guid>
{
    public string RectificationReplyNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    public string RectificationNoticeNumber { get; set; }
    public string SupervisionNumber { get; set; }
    public Guid? SectionID { get; set; }
}
