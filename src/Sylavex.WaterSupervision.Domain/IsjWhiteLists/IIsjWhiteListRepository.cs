/*
 * Repository contract for IsjWhiteList workers by Guid, with only the inherited generic
 * operations.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.IsjWhiteLists;

public interface IIsjWhiteListRepository : IRepository<IsjWhiteList, Guid>
{
}
