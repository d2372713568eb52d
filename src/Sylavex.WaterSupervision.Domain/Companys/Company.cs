using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Companys;

/// <summary>A company that takes part in projects and sections (owner, builder, inspector, agent).</summary>
public class Company : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public DateTime CreationTime { get; set; }
    public string CascadeId { get; set; }

    public string CompanyNumber { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameShort { get; set; }
}
