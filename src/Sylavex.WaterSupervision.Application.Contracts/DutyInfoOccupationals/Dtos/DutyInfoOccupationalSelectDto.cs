/*
 * A light occupational duty record for pickers: its id, number and contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoOccupationals.Dtos;

public class DutyInfoOccupationalSelectDto : EntityDto<Guid>
{
    public string DutyInfoOccupationalNumber { get; set; }
    public string ContacterName { get; set; }
}
