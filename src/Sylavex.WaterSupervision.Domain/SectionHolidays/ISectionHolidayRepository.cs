/*
 * Repository contract for SectionHoliday aggregates by Guid, with inherited operations only.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionHolidays;

public interface ISectionHolidayRepository : IRepository<SectionHoliday, Guid>
{
}
