/*
 * Create and update input of an underground-excavation feature, tied to a risk source by nullable
 * id.
 */
namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;

public class CreateUpdateFeatureUndergroundExcavationDto
{
    public string FeatureUndergroundExcavationNumber { get; set; }
    public Guid? RiskSourceId { get; set; }
    public string CascadeId { get; set; }
}
