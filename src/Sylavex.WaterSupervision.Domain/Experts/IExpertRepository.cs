/*
 * Experts are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Experts;

public interface IExpertRepository : IRepository<Expert, Guid>
{
}
