/*
 * A pick-list item for a notice: its Id, number and name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RectificationNotices.Dtos;

public class RectificationNoticeSelectDto : EntityDto<Guid>
{
    public string RectificationNoticeNumber { get; set; }
    public string RectificationNoticeName { get; set; }
}
