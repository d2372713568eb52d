/*
 * Declares CRUD for duty records; lists take GetInputDto, and create and update share one input
 * type.
 */
using Sylavex.WaterSupervision.DutyInfoRecords.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.DutyInfoRecords;

public interface IDutyInfoRecordAppService : ICrudAppService<DutyInfoRecordDto, Guid, GetInputDto, CreateUpdateDutyInfoRecordDto, CreateUpdateDutyInfoRecordDto>
{
}
