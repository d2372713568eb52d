/*
 * An underground-excavation feature as the services return it: id, number, risk source id and
 * cascade id.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;

public class FeatureUndergroundExcavationDto : EntityDto<Guid>
{
    public string FeatureUndergroundExcavationNumber { get; set; }
    public Guid? RiskSourceId { get; set; }
    public string CascadeId { get; set; }
}
