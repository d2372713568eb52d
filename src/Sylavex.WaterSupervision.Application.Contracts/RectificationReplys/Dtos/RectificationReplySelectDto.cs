/*
 * A pick-list item for a rectification reply: its Id, reply number and section short name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RectificationReplys.Dtos;

public class RectificationReplySelectDto : EntityDto<Guid>
{
    public string RectificationReplyNumber { get; set; }
    public string FullSectionNameShort { get; set; }
}
