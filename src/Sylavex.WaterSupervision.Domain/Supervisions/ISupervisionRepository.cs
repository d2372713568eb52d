/*
 * Repository contract for Supervision aggregates by Guid, with only the generic operations.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Supervisions;

public interface ISupervisionRepository : IRepository<Supervision, Guid>
{
}
