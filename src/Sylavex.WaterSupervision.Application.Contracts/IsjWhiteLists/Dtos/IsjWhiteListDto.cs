using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.IsjWhiteLists.Dtos;

/// <summary>A IsjWhiteList as the services return it.</summary>
public class IsjWhiteListDto : EntityDto<Guid>
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
