/*
 * A light professional duty record for pickers: id, number and contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;

public class DutyInfoProfessionalSelectDto : EntityDto<Guid>
{
    public string DutyInfoProfessionalNumber { get; set; }
    public string ContacterName { get; set; }
}
