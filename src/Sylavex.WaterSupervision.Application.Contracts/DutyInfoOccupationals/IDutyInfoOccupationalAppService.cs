/*
 * Declares CRUD for occupational duty records, returning DutyInfoOccupationalDto; one input type
 * serves both create and update.
 */
using Sylavex.WaterSupervision.DutyInfoOccupationals.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.DutyInfoOccupationals;

public interface IDutyInfoOccupationalAppService : ICrudAppService<DutyInfoOccupationalDto, Guid, GetInputDto, CreateUpdateDutyInfoOccupationalDto, CreateUpdateDutyInfoOccupationalDto>
{
}
