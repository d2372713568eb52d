/*
 * Risk sources use ABP's generic CRUD contract, with a shared create-and-update DTO.
 */
using Sylavex.WaterSupervision.RiskSources.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.RiskSources;

public interface IRiskSourceAppService : ICrudAppService<RiskSourceDto, Guid, GetInputDto, CreateUpdateRiskSourceDto, CreateUpdateRiskSourceDto>
{
}
