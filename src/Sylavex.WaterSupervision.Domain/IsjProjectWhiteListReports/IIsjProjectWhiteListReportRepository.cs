/*
 * Repository contract for IsjProjectWhiteListReport aggregates by Guid; it adds nothing to
 * IRepository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports;

public interface IIsjProjectWhiteListReportRepository : IRepository<IsjProjectWhiteListReport, Guid>
{
}
