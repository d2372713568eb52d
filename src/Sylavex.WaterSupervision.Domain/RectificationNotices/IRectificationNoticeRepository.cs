/*
 * Repository contract for RectificationNotice aggregates by Guid, with inherited operations only.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RectificationNotices;

public interface IRectificationNoticeRepository : IRepository<RectificationNotice, Guid>
{
}
