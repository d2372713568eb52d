/*
 * Underground excavation feature records use ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations;

public interface IFeatureUndergroundExcavationRepository : IRepository<FeatureUndergroundExcavation, Guid>
{
}
