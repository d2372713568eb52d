/*
 * Declares CRUD for experts; lists take GetInputDto, create and update share
 * CreateUpdateExpertDto.
 */
using Sylavex.WaterSupervision.Experts.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Experts;

public interface IExpertAppService : ICrudAppService<ExpertDto, Guid, GetInputDto, CreateUpdateExpertDto, CreateUpdateExpertDto>
{
}
