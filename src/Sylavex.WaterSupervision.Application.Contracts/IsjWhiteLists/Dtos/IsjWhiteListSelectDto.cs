using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.IsjWhiteLists.Dtos;

/// <summary>A IsjWhiteList in a select list.</summary>
public class IsjWhiteListSelectDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
