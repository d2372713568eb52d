/*
 * Rectification replies get ABP's generic CRUD service contract, and one DTO serves both create
 * and update.
 */
using Sylavex.WaterSupervision.RectificationReplys.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.RectificationReplys;

public interface IRectificationReplyAppService : ICrudAppService<RectificationReplyDto, Guid, GetInputDto, CreateUpdateRectificationReplyDto, CreateUpdateRectificationReplyDto>
{
}
