/*
 * Repository contract for WhiteList aggregates by Guid, adding no custom queries.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.WhiteLists;

public interface IWhiteListRepository : IRepository<WhiteList, Guid>
{
}
