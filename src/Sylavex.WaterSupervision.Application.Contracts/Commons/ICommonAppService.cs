using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Commons;

public interface ICommonAppService : IApplicationService
{
    Task<CommonDto> GetSampleAsync();

    Task<CommonDto> GetAuthorizedAsync();
}

public class CommonDto
{
    public int Value { get; set; }
}

/// <summary>The token of the water bureau's platform, kept in the cache.</summary>
public class SwjTokenDto
{
    public string Token { get; set; }
    public int Expiration { get; set; }
}
