/*
 * Maps the entities of the service, the Identity users and roles, and the CommonService
 * organizations into one EF Core context. The Identity tables come from IdentityDbContext with
 * ABP's IdentityUser and IdentityRole keyed by Guid. Each DbSet adds one entity to the model and
 * gives services a typed query root. Two model-wide rules follow: decimals are stored as doubles,
 * and a link between a user and an organization is keyed by that pair.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.DutyInfoOccupationals;
using Sylavex.WaterSupervision.DutyInfoProfessionals;
using Sylavex.WaterSupervision.DutyInfoRecords;
using Sylavex.WaterSupervision.DutyInfoWorks;
using Sylavex.WaterSupervision.Experts;
using Sylavex.WaterSupervision.FeatureUndergroundExcavations;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.IsjWhiteLists;
using Sylavex.WaterSupervision.Locations;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RealNameAttendances;
using Sylavex.WaterSupervision.RectificationNotices;
using Sylavex.WaterSupervision.RectificationReplys;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.SectionEmergencys;
using Sylavex.WaterSupervision.SectionHolidays;
using Sylavex.WaterSupervision.SectionMonthlys;
using Sylavex.WaterSupervision.SectionNewContacters;
using Sylavex.WaterSupervision.SectionWhiteLists;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.Supervisors;
using Sylavex.WaterSupervision.WhiteLists;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.EntityFrameworkCore;

public class WaterSupervisionDbContext : IdentityDbContext<IdentityUser, IdentityRole, Guid>
{
    public DbSet<Company> Companies { get; set; }
    public DbSet<Contacter> Contacters { get; set; }
    public DbSet<DutyInfoOccupational> DutyInfoOccupationals { get; set; }
    public DbSet<DutyInfoProfessional> DutyInfoProfessionals { get; set; }
    public DbSet<DutyInfoRecord> DutyInfoRecords { get; set; }
    public DbSet<DutyInfoWork> DutyInfoWorks { get; set; }
    public DbSet<Expert> Experts { get; set; }
    public DbSet<FeatureUndergroundExcavation> FeatureUndergroundExcavations { get; set; }
    public DbSet<Hazard> Hazards { get; set; }
    public DbSet<IsjProjectWhiteListReport> IsjProjectWhiteListReports { get; set; }
    public DbSet<IsjWhiteList> IsjWhiteLists { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<Project> Projects { get; set; }
    /// <summary>
    /// EquipmentType, BuildUnit and Country come from the Projects namespace and are mapped here as
    /// lookup tables next to Project.
    /// </summary>
    public DbSet<EquipmentType> EquipmentTypes { get; set; }
    public DbSet<BuildUnit> BuildUnits { get; set; }
    public DbSet<Country> Countries { get; set; }
    public DbSet<RealNameAttendance> RealNameAttendances { get; set; }
    public DbSet<RectificationNotice> RectificationNotices { get; set; }
    public DbSet<RectificationReply> RectificationReplies { get; set; }
    public DbSet<RiskSource> RiskSources { get; set; }
    public DbSet<Section> Sections { get; set; }
    public DbSet<SectionEmergency> SectionEmergencies { get; set; }
    public DbSet<SectionHoliday> SectionHolidays { get; set; }
    public DbSet<SectionMonthly> SectionMonthlies { get; set; }
    public DbSet<SectionNewContacter> SectionNewContacters { get; set; }
    public DbSet<SectionWhiteList> SectionWhiteLists { get; set; }
    public DbSet<Supervision> Supervisions { get; set; }
    public DbSet<Supervisor> Supervisors { get; set; }
    public DbSet<WhiteList> WhiteLists { get; set; }
    /// <summary>
    /// Organization and UserOrganization come from CommonService but share this context, so their
    /// tables live in the same SQLite database as everything else.
    /// </summary>
    public DbSet<Organization> Organizations { get; set; }
    public DbSet<UserOrganization> UserOrganizations { get; set; }

    /// <summary>
    /// The options come from the registration in the EntityFrameworkCore module, which selects
    /// SQLite and the Default connection string.
    /// </summary>
    public WaterSupervisionDbContext(DbContextOptions<WaterSupervisionDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// A double holds about 15 to 17 significant digits, so an amount such as 123456789012.345678
    /// loses its last digits on a round trip.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite cannot order or sum decimals: they are stored as REAL.
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs first so that IdentityDbContext configures its user and role tables before the
        // rules of this service are added.
        base.OnModelCreating(builder);
        // The (UserId, OrganizationId) pair is the primary key, so linking the same user to the
        // same organization a second time is rejected.
        builder.Entity<UserOrganization>().HasKey(x => new { x.UserId, x.OrganizationId });
    }
}
