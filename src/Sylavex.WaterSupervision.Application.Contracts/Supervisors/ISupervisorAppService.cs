/*
 * Supervisors get ABP's generic CRUD contract, with one DTO for create and update.
 */
using Sylavex.WaterSupervision.Supervisors.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Supervisors;

public interface ISupervisorAppService : ICrudAppService<SupervisorDto, Guid, GetInputDto, CreateUpdateSupervisorDto, CreateUpdateSupervisorDto>
{
}
