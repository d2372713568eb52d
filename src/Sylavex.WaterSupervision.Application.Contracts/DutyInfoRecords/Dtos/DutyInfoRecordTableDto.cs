/*
 * A duty record as a table row: its number and contacter, the supervision and hazard numbers,
 * hazard level and penalty flag.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoRecords.Dtos;

public class DutyInfoRecordTableDto : EntityDto<Guid>
{
    public string DutyInfoRecordNumber { get; set; }
    public string ContacterName { get; set; }
    public string SupervisionNumber { get; set; }
    public string HazardNumber { get; set; }
    public string HazardLevel { get; set; }
    public bool FlagPenalty { get; set; }
}
