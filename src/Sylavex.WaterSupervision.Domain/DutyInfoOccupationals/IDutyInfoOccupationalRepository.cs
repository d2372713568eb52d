/*
 * Occupational certificate records are stored and queried through ABP's generic Guid-keyed
 * repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.DutyInfoOccupationals;

public interface IDutyInfoOccupationalRepository : IRepository<DutyInfoOccupational, Guid>
{
}
