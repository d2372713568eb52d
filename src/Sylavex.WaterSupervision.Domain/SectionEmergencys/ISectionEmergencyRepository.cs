/*
 * Repository contract for SectionEmergency aggregates by Guid, with inherited operations only.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionEmergencys;

public interface ISectionEmergencyRepository : IRepository<SectionEmergency, Guid>
{
}
