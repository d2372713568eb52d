/*
 * A pick-list item for a risk source: its Id, number and name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RiskSources.Dtos;

public class RiskSourceSelectDto : EntityDto<Guid>
{
    public string RiskSourceNumber { get; set; }
    public string RiskSourceName { get; set; }
}
