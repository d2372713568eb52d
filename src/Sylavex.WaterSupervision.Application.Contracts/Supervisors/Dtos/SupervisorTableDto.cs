/*
 * A supervisor as a table row: number, name, company name and mobile number.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Supervisors.Dtos;

public class SupervisorTableDto : EntityDto<Guid>
{
    public string SupervisorNumber { get; set; }
    public string SupervisorName { get; set; }
    public string CompanyName { get; set; }
    public string SupervisorMob { get; set; }
}
