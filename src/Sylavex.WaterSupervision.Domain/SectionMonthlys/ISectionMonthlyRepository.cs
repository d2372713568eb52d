/*
 * Repository contract for SectionMonthly aggregates by Guid, with inherited operations only.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionMonthlys;

public interface ISectionMonthlyRepository : IRepository<SectionMonthly, Guid>
{
}
