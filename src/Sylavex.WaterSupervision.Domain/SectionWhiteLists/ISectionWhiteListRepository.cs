/*
 * Repository contract for SectionWhiteList aggregates by Guid, adding no custom queries.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionWhiteLists;

public interface ISectionWhiteListRepository : IRepository<SectionWhiteList, Guid>
{
}
