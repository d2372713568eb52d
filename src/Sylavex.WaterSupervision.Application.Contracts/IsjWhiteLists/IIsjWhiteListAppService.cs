/*
 * Declares CRUD for IsjWhiteList records; this four-argument form reuses the create DTO for
 * updates.
 */
using Sylavex.WaterSupervision.IsjWhiteLists.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.IsjWhiteLists;

public interface IIsjWhiteListAppService : ICrudAppService<IsjWhiteListDto, Guid, GetInputDto, CreateUpdateIsjWhiteListDto>
{}
