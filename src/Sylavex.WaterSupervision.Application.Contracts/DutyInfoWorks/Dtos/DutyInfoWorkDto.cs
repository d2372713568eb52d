/*
 * A work duty record as the services return it: id, number, contacter id and name, cascade id.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.DutyInfoWorks.Dtos;

public class DutyInfoWorkDto : EntityDto<Guid>
{
    public string DutyInfoWorkNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string CascadeId { get; set; }
}
