/*
 * Declares CRUD for work duty records, returning DutyInfoWorkDto; one input type serves create and
 * update.
 */
using Sylavex.WaterSupervision.DutyInfoWorks.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.DutyInfoWorks;

public interface IDutyInfoWorkAppService : ICrudAppService<DutyInfoWorkDto, Guid, GetInputDto, CreateUpdateDutyInfoWorkDto, CreateUpdateDutyInfoWorkDto>
{
}
