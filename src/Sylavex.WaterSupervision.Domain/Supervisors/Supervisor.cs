/*
 * A supervisor is a Guid-keyed aggregate with a creation time that holds a number, a name, a
 * company name and SupervisorMob as strings, with no section link and no CascadeId.
 */
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Supervisors;

/// <summary>项目主管单位人员: a supervisor of the supervising unit.</summary>
public class Supervisor : AggregateRoot<Guid>, IHasCreationTime
{
    public string SupervisorNumber { get; set; }
    public string SupervisorName { get; set; }
    public string CompanyName { get; set; }
    public string SupervisorMob { get; set; }
    public DateTime CreationTime { get; set; }
}
