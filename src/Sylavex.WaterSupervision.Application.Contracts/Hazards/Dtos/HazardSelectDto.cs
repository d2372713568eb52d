/*
 * A light hazard for pickers: id, number and name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Hazards.Dtos;

public class HazardSelectDto : EntityDto<Guid>
{
    public string HazardNumber { get; set; }
    public string HazardName { get; set; }
}
