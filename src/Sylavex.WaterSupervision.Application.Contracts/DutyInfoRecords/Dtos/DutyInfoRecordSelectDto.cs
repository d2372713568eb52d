/*
 * A light duty record for pickers: id, number and contacter name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoRecords.Dtos;

public class DutyInfoRecordSelectDto : EntityDto<Guid>
{
    public string DutyInfoRecordNumber { get; set; }
    public string ContacterName { get; set; }
}
