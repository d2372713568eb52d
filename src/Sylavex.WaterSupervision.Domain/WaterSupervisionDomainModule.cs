/*
 * DependsOn makes ABP initialize WaterSupervisionDomainSharedModule before this domain module.
 */
using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision;

[DependsOn(typeof(WaterSupervisionDomainSharedModule))]
public class WaterSupervisionDomainModule : AbpModule
{
}
