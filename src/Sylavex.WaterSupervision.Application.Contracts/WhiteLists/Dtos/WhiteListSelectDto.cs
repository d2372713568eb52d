using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.WhiteLists.Dtos;

/// <summary>A WhiteList in a select list.</summary>
public class WhiteListSelectDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
