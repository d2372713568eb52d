/*
 * Declares the real-name attendance service contract by inheriting ABP's standard CRUD operations
 * without adding members.
 */
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.RealNameAttendances;

public interface IRealNameAttendanceAppService : ICrudAppService<RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>
{
}
