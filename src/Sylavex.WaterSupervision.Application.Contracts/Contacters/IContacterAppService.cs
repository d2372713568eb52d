/*
 * Declares the Contacter CRUD service; create and update both take CreateUpdateContacterDto, lists
 * take GetInputDto.
 */
using Sylavex.WaterSupervision.Contacters.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Contacters;

public interface IContacterAppService : ICrudAppService<ContacterDto, Guid, GetInputDto, CreateUpdateContacterDto, CreateUpdateContacterDto>
{}
