/*
 * Exposes rectification notices through ABP's generic CRUD contract; create and update accept the
 * same DTO.
 */
using Sylavex.WaterSupervision.RectificationNotices.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.RectificationNotices;

public interface IRectificationNoticeAppService : ICrudAppService<RectificationNoticeDto, Guid, GetInputDto, CreateUpdateRectificationNoticeDto, CreateUpdateRectificationNoticeDto>
{
}
