/*
 * Repository contract for Hazard aggregates keyed by Guid, with only ABP's generic operations.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Hazards;

public interface IHazardRepository : IRepository<Hazard, Guid>
{
}
