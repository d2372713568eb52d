/*
 * A pick-list item for a supervisor: its Id, number and name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Supervisors.Dtos;

public class SupervisorSelectDto : EntityDto<Guid>
{
    public string SupervisorNumber { get; set; }
    public string SupervisorName { get; set; }
}
