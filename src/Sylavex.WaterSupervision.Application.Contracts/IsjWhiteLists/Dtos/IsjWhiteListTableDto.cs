using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.IsjWhiteLists.Dtos;

/// <summary>A IsjWhiteList as a table row.</summary>
public class IsjWhiteListTableDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
