/*
 * Boots the HTTP API host: registers the services of the startup module and its dependencies,
 * fixes the folder for uploaded files, builds the app, seeds the database and cache, and only then
 * adds authentication, authorization and controller routes and serves.
 */
using Microsoft.AspNetCore.Identity;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.AspNetCore;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using IdentityRole = Volo.Abp.Identity.IdentityRole;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAbpApplication<WaterSupervisionHttpApiHostModule>(builder.Configuration);
// With no Uploads:Root setting and a content root of /srv/app, uploads go under /srv/app/uploads.
SylavexClassLibrary.UploadRoot = builder.Configuration["Uploads:Root"] ?? Path.Combine(builder.Environment.ContentRootPath, "uploads");

var app = builder.Build();
// Seeding ends before any request is served; if it throws, the host never starts.
await SeedAsync(app.Services, app.Configuration);
app.UseAbp();
app.Run();

// Makes the schema on a new database, then the role admin and the admin user of appsettings.json, if missing;
// puts the attendance platform's session cookie of appsettings.json, if any, where the real-name attendance service reads it.
static async Task SeedAsync(IServiceProvider services, IConfiguration configuration)
{
    using var scope = services.CreateScope();
    // Builds tables only when the database has none; an existing database is left as is, with no
    // migrations applied.
    await scope.ServiceProvider.GetRequiredService<WaterSupervisionDbContext>().Database.EnsureCreatedAsync();
    var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    if (await roles.FindByNameAsync("admin") == null)
        await roles.CreateAsync(new IdentityRole("admin"));
    var users = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
    var admin = configuration.GetSection("Admin");
    if (await users.FindByNameAsync(admin["UserName"]) == null)
    {
        var user = new IdentityUser(admin["UserName"], admin["Email"]);
        // A password breaking the identity options of AddAbpApplication fails here and aborts
        // startup through the exception below.
        var result = await users.CreateAsync(user, admin["Password"]);
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join("; ", result.Errors.Select(e => e.Description)));
        await users.AddToRoleAsync(user, "admin");
    }
    var cookie = configuration["AttendancePlatform:Cookie"];
    if (!string.IsNullOrEmpty(cookie))
        await scope.ServiceProvider.GetRequiredService<IDistributedCache<IsjCookieDto>>().SetAsync("IsjCookieDto", new IsjCookieDto { Token = cookie });
}

public partial class Program
{
}
