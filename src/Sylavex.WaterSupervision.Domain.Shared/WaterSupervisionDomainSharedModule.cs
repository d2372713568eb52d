/*
 * Sets up the shared-domain module and makes WaterSupervisionResource the default localization
 * resource for texts that name none.
 */
using Sylavex.WaterSupervision.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision;

public class WaterSupervisionDomainSharedModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options => options.DefaultResourceType = typeof(WaterSupervisionResource));
    }
}
