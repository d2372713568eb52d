using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.EntityFrameworkCore;

public class WaterSupervisionDbContext : IdentityDbContext<IdentityUser, IdentityRole, Guid>
{
    public DbSet<Organization> Organizations { get; set; }
    public DbSet<UserOrganization> UserOrganizations { get; set; }

    public WaterSupervisionDbContext(DbContextOptions<WaterSupervisionDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.Entity<UserOrganization>().HasKey(x => new { x.UserId, x.OrganizationId });
    }
}
