/*
 * Declares CRUD for hazards, returning HazardDto; create and update share CreateUpdateHazardDto.
 */
using Sylavex.WaterSupervision.Hazards.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Hazards;

public interface IHazardAppService : ICrudAppService<HazardDto, Guid, GetInputDto, CreateUpdateHazardDto, CreateUpdateHazardDto>
{
}
