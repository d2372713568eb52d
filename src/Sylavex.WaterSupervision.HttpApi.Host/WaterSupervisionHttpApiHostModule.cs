/*
 * Startup module; the host loads the application and EF Core modules it depends on.
 */
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision;

[DependsOn(typeof(WaterSupervisionApplicationModule), typeof(WaterSupervisionEntityFrameworkCoreModule))]
public class WaterSupervisionHttpApiHostModule : AbpModule
{
}
