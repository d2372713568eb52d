/*
 * A professional duty record as a table row: id, number, contacter name and level.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;

public class DutyInfoProfessionalTableDto : EntityDto<Guid>
{
    public string DutyInfoProfessionalNumber { get; set; }
    public string ContacterName { get; set; }
    public string ProfessionalLevel { get; set; }
}
