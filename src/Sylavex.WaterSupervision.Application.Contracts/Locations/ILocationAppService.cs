/*
 * Declares CRUD for locations, returning LocationDto; create and update share
 * CreateUpdateLocationDto.
 */
using Sylavex.WaterSupervision.Locations.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Locations;

public interface ILocationAppService : ICrudAppService<LocationDto, Guid, GetInputDto, CreateUpdateLocationDto, CreateUpdateLocationDto>
{
}
