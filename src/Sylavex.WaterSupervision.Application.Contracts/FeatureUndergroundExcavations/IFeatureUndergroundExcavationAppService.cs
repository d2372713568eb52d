/*
 * Declares CRUD for underground-excavation features; with this four-argument ICrudAppService form,
 * updates also take the create DTO.
 */
using Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations;

public interface IFeatureUndergroundExcavationAppService : ICrudAppService<FeatureUndergroundExcavationDto, Guid, GetInputDto, CreateUpdateFeatureUndergroundExcavationDto>
{
}
