/*
 * Declares CRUD for projects, returning ProjectDto; create and update share
 * CreateUpdateProjectDto.
 */
using Sylavex.WaterSupervision.Projects.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Projects;

public interface IProjectAppService : ICrudAppService<ProjectDto, Guid, GetInputDto, CreateUpdateProjectDto, CreateUpdateProjectDto>
{}
