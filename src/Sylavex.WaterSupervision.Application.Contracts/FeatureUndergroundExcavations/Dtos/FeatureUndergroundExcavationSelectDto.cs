/*
 * A light underground-excavation feature for pickers: only its id and number.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;

public class FeatureUndergroundExcavationSelectDto : EntityDto<Guid>
{
    public string FeatureUndergroundExcavationNumber { get; set; }
}
