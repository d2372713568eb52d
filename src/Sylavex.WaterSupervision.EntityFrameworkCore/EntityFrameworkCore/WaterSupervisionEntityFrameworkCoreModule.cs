/*
 * Registers the persistence of this service: WaterSupervisionDbContext on SQLite with the Default
 * connection string, and ASP.NET Core Identity with ABP's user and role types, whose stores read
 * and write through that same context.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Sylavex.WaterSupervision.EntityFrameworkCore;

/// <summary>
/// DependsOn makes ABP configure the domain module and the CommonService EF module before this one.
/// </summary>
[DependsOn(typeof(WaterSupervisionDomainModule), typeof(CommonServiceEntityFrameworkCoreModule))]
public class WaterSupervisionEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Configuration.GetConnectionString("Default");
        context.Services.AddAbpDbContext<WaterSupervisionDbContext>(options => options.UseSqlite(connectionString));
        context.Services.AddIdentityCore<Volo.Abp.Identity.IdentityUser>()
            .AddRoles<Volo.Abp.Identity.IdentityRole>()
            .AddEntityFrameworkStores<WaterSupervisionDbContext>();
    }
}
