/*
 * A work duty record as a table row: id, number, contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoWorks.Dtos;

public class DutyInfoWorkTableDto : EntityDto<Guid>
{
    public string DutyInfoWorkNumber { get; set; }
    public string ContacterName { get; set; }
}
