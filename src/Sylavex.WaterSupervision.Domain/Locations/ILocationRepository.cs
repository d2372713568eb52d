/*
 * Repository contract for Location aggregates keyed by Guid, adding no custom queries.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Locations;

public interface ILocationRepository : IRepository<Location, Guid>
{
}
