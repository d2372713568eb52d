/*
 * A pick-list item for an inspection: its Id, number and topic.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Supervisions.Dtos;

public class SupervisionSelectDto : EntityDto<Guid>
{
    public string SupervisionNumber { get; set; }
    public string SupervisionTopic { get; set; }
}
