/*
 * Repository contract for RectificationReply aggregates by Guid, with inherited operations only.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RectificationReplys;

public interface IRectificationReplyRepository : IRepository<RectificationReply, Guid>
{
}
