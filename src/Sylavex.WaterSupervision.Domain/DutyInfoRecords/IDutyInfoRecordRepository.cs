/*
 * Duty records are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.DutyInfoRecords;

public interface IDutyInfoRecordRepository : IRepository<DutyInfoRecord, Guid>
{
}
