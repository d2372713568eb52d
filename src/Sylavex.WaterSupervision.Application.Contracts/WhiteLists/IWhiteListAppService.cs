/*
 * White-list entries get ABP's generic CRUD contract, with one DTO for create and update.
 */
using Sylavex.WaterSupervision.WhiteLists.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.WhiteLists;

public interface IWhiteListAppService : ICrudAppService<WhiteListDto, Guid, GetInputDto, CreateUpdateWhiteListDto, CreateUpdateWhiteListDto>
{}
