/*
 * Repository contract for RiskSource aggregates by Guid, adding no custom queries.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RiskSources;

public interface IRiskSourceRepository : IRepository<RiskSource, Guid>
{
}
