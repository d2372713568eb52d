/*
 * Declares CRUD for professional duty records, returning DutyInfoProfessionalDto; create and
 * update share CreateUpdateDutyInfoProfessionalDto.
 */
using Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals;

public interface IDutyInfoProfessionalAppService : ICrudAppService<DutyInfoProfessionalDto, Guid, GetInputDto, CreateUpdateDutyInfoProfessionalDto, CreateUpdateDutyInfoProfessionalDto>
{
}
