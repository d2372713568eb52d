/*
 * A Guid-keyed aggregate with a creation time that holds only ContacterName and ContacterMob, with
 * no section link.
 */
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.WhiteLists;

/// <summary>A worker on the white list.</summary>
public class WhiteList : AggregateRoot<Guid>, IHasCreationTime
{
    public DateTime CreationTime { get; set; }

    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
