/*
 * Work records are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.DutyInfoWorks;

public interface IDutyInfoWorkRepository : IRepository<DutyInfoWork, Guid>
{
}
