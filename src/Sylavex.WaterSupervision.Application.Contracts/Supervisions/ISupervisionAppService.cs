/*
 * Inspections get ABP's generic CRUD contract, with one DTO for create and update.
 */
using Sylavex.WaterSupervision.Supervisions.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Supervisions;

public interface ISupervisionAppService : ICrudAppService<SupervisionDto, Guid, GetInputDto, CreateUpdateSupervisionDto, CreateUpdateSupervisionDto>
{
}
