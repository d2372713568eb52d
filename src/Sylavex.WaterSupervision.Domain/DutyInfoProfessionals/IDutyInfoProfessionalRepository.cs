/*
 * Professional-title records are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals;

public interface IDutyInfoProfessionalRepository : IRepository<DutyInfoProfessional, Guid>
{
}
