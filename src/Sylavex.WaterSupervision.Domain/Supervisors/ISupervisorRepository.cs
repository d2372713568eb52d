/*
 * Repository contract for Supervisor aggregates by Guid, with only the generic operations.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Supervisors;

public interface ISupervisorRepository : IRepository<Supervisor, Guid>
{
}
