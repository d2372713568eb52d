using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations;

/// <summary>暗挖工程特征: the features of an underground excavation (a risk source).</summary>
public class FeatureUndergroundExcavation : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string FeatureUndergroundExcavationNumber { get; set; }
    public Guid? RiskSourceId { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
