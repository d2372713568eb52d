using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision;

public class WaterSupervisionDomainSharedModule : AbpModule
{
}
