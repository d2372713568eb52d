/*
 * Registers the application layer as an ABP module that loads the domain, contracts, identity and
 * common-service persistence modules first, then uses AutoMapper as the object mapper with
 * profiles from this assembly.
 */
using Sylavex.CommonService.EntityFrameworkCore;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision;

[DependsOn(
    typeof(CommonServiceEntityFrameworkCoreModule),
    typeof(AbpIdentityEntityFrameworkCoreModule),
    typeof(WaterSupervisionDomainModule),
    typeof(WaterSupervisionApplicationContractsModule), 
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule))]
public class WaterSupervisionApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<WaterSupervisionApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // validate: false skips AutoMapper's configuration check, so unmapped destination
            // members do not fail at startup.
            options.AddMaps<WaterSupervisionApplicationModule>(validate: false);
        });
    }
}
