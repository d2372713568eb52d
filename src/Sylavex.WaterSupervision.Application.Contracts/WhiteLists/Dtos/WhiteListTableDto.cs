using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.WhiteLists.Dtos;

/// <summary>A WhiteList as a table row.</summary>
public class WhiteListTableDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
