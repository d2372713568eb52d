/*
 * Contacters are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Contacters;

public interface IContacterRepository : IRepository<Contacter, Guid>
{
}
