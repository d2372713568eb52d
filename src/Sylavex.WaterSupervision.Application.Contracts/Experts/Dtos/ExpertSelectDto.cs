/*
 * A light expert for pickers: id, number and contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Experts.Dtos;

public class ExpertSelectDto : EntityDto<Guid>
{
    public string ExpertNumber { get; set; }
    public string ContacterName { get; set; }
}
