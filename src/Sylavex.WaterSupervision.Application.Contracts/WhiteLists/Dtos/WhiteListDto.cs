using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.WhiteLists.Dtos;

/// <summary>A WhiteList as the services return it.</summary>
public class WhiteListDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
