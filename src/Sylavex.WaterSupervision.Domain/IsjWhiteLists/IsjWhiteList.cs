using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.IsjWhiteLists;

/// <summary>A worker on the attendance platform's white list.</summary>
public class IsjWhiteList : AggregateRoot<Guid>, IHasCreationTime
{
    public DateTime CreationTime { get; set; }

    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
