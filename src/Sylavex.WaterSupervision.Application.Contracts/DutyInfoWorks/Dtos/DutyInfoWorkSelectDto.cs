/*
 * A light work duty record for pickers: id, number, contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoWorks.Dtos;

public class DutyInfoWorkSelectDto : EntityDto<Guid>
{
    public string DutyInfoWorkNumber { get; set; }
    public string ContacterName { get; set; }
}
