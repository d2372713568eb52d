/*
 * Gives each repository interface listed here an EF Core implementation over
 * WaterSupervisionDbContext. Each class only passes the context to ABP's EfCoreRepository, which
 * supplies the generic reads, inserts, updates and deletes. Each class sits in its entity's
 * namespace, so the entity and its interface resolve without extra using directives.
 * ITransientDependency has ABP register each class by convention as transient, exposed under the
 * interface that its name ends with, so renaming a class can change which interface it serves.
 */
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace Sylavex.WaterSupervision.Companys
{
    /// <summary>
    /// Backs ICompanyRepository; Section points at companies through four nullable Guid ids, one
    /// for each party.
    /// </summary>
    public class EfCoreCompanyRepository : EfCoreRepository<WaterSupervisionDbContext, Company, Guid>, ICompanyRepository, ITransientDependency
    {
        public EfCoreCompanyRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Contacters
{
    /// <summary>
    /// Backs IContacterRepository; Section likewise holds one nullable contacter Guid for each of
    /// its four parties.
    /// </summary>
    public class EfCoreContacterRepository : EfCoreRepository<WaterSupervisionDbContext, Contacter, Guid>, IContacterRepository, ITransientDependency
    {
        public EfCoreContacterRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.DutyInfoOccupationals
{
    /// <summary>
    /// Backs IDutyInfoOccupationalRepository with only the inherited generic operations on
    /// DutyInfoOccupational.
    /// </summary>
    public class EfCoreDutyInfoOccupationalRepository : EfCoreRepository<WaterSupervisionDbContext, DutyInfoOccupational, Guid>, IDutyInfoOccupationalRepository, ITransientDependency
    {
        public EfCoreDutyInfoOccupationalRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.DutyInfoProfessionals
{
    /// <summary>
    /// Backs IDutyInfoProfessionalRepository with only the inherited generic operations on
    /// DutyInfoProfessional.
    /// </summary>
    public class EfCoreDutyInfoProfessionalRepository : EfCoreRepository<WaterSupervisionDbContext, DutyInfoProfessional, Guid>, IDutyInfoProfessionalRepository, ITransientDependency
    {
        public EfCoreDutyInfoProfessionalRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.DutyInfoRecords
{
    /// <summary>
    /// Backs IDutyInfoRecordRepository with only the inherited generic operations on
    /// DutyInfoRecord.
    /// </summary>
    public class EfCoreDutyInfoRecordRepository : EfCoreRepository<WaterSupervisionDbContext, DutyInfoRecord, Guid>, IDutyInfoRecordRepository, ITransientDependency
    {
        public EfCoreDutyInfoRecordRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.DutyInfoWorks
{
    /// <summary>
    /// Backs IDutyInfoWorkRepository with only the inherited generic operations on DutyInfoWork.
    /// </summary>
    public class EfCoreDutyInfoWorkRepository : EfCoreRepository<WaterSupervisionDbContext, DutyInfoWork, Guid>, IDutyInfoWorkRepository, ITransientDependency
    {
        public EfCoreDutyInfoWorkRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Experts
{
    /// <summary>
    /// Backs IExpertRepository with only the inherited generic operations on Expert.
    /// </summary>
    public class EfCoreExpertRepository : EfCoreRepository<WaterSupervisionDbContext, Expert, Guid>, IExpertRepository, ITransientDependency
    {
        public EfCoreExpertRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations
{
    /// <summary>
    /// Backs IFeatureUndergroundExcavationRepository with only the inherited generic operations on
    /// FeatureUndergroundExcavation.
    /// </summary>
    public class EfCoreFeatureUndergroundExcavationRepository : EfCoreRepository<WaterSupervisionDbContext, FeatureUndergroundExcavation, Guid>, IFeatureUndergroundExcavationRepository, ITransientDependency
    {
        public EfCoreFeatureUndergroundExcavationRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Hazards
{
    /// <summary>
    /// Backs IHazardRepository; HazardSum on Section and the hazard sums on Supervision are
    /// separate fields, so writes through this class alone leave them unchanged.
    /// </summary>
    public class EfCoreHazardRepository : EfCoreRepository<WaterSupervisionDbContext, Hazard, Guid>, IHazardRepository, ITransientDependency
    {
        public EfCoreHazardRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports
{
    /// <summary>
    /// Backs the report repository; reports meet sections only through the PrjId string, and this
    /// class does no matching of its own.
    /// </summary>
    public class EfCoreIsjProjectWhiteListReportRepository : EfCoreRepository<WaterSupervisionDbContext, IsjProjectWhiteListReport, Guid>, IIsjProjectWhiteListReportRepository, ITransientDependency
    {
        public EfCoreIsjProjectWhiteListReportRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.IsjWhiteLists
{
    /// <summary>
    /// Backs IIsjWhiteListRepository; its rows carry only ContacterName, ContacterMob and
    /// CreationTime, so generic queries can filter only on those.
    /// </summary>
    public class EfCoreIsjWhiteListRepository : EfCoreRepository<WaterSupervisionDbContext, IsjWhiteList, Guid>, IIsjWhiteListRepository, ITransientDependency
    {
        public EfCoreIsjWhiteListRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Locations
{
    /// <summary>
    /// Backs ILocationRepository; locations with a null SectionID are stored and returned like any
    /// other.
    /// </summary>
    public class EfCoreLocationRepository : EfCoreRepository<WaterSupervisionDbContext, Location, Guid>, ILocationRepository, ITransientDependency
    {
        public EfCoreLocationRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.RectificationNotices
{
    /// <summary>
    /// Backs IRectificationNoticeRepository; notices without a RectificationNoticeDate are kept,
    /// because that column is nullable.
    /// </summary>
    public class EfCoreRectificationNoticeRepository : EfCoreRepository<WaterSupervisionDbContext, RectificationNotice, Guid>, IRectificationNoticeRepository, ITransientDependency
    {
        public EfCoreRectificationNoticeRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.RectificationReplys
{
    /// <summary>
    /// Backs IRectificationReplyRepository; replies point at notices by RectificationNoticeNumber
    /// text rather than by an id.
    /// </summary>
    public class EfCoreRectificationReplyRepository : EfCoreRepository<WaterSupervisionDbContext, RectificationReply, Guid>, IRectificationReplyRepository, ITransientDependency
    {
        public EfCoreRectificationReplyRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.RiskSources
{
    /// <summary>
    /// Backs IRiskSourceRepository; writes through this class alone leave the RiskSourceSum and
    /// DangerousProjectSum counters on Section unchanged.
    /// </summary>
    public class EfCoreRiskSourceRepository : EfCoreRepository<WaterSupervisionDbContext, RiskSource, Guid>, IRiskSourceRepository, ITransientDependency
    {
        public EfCoreRiskSourceRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Sections
{
    /// <summary>
    /// Backs ISectionRepository; Section is the aggregate that most other records here name by
    /// SectionID.
    /// </summary>
    public class EfCoreSectionRepository : EfCoreRepository<WaterSupervisionDbContext, Section, Guid>, ISectionRepository, ITransientDependency
    {
        public EfCoreSectionRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.SectionEmergencys
{
    /// <summary>
    /// Backs ISectionEmergencyRepository with only the inherited generic operations.
    /// </summary>
    public class EfCoreSectionEmergencyRepository : EfCoreRepository<WaterSupervisionDbContext, SectionEmergency, Guid>, ISectionEmergencyRepository, ITransientDependency
    {
        public EfCoreSectionEmergencyRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.SectionHolidays
{
    /// <summary>
    /// Backs ISectionHolidayRepository with only the inherited generic operations.
    /// </summary>
    public class EfCoreSectionHolidayRepository : EfCoreRepository<WaterSupervisionDbContext, SectionHoliday, Guid>, ISectionHolidayRepository, ITransientDependency
    {
        public EfCoreSectionHolidayRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.SectionMonthlys
{
    /// <summary>
    /// Backs ISectionMonthlyRepository; neither the entity nor the context makes SectionID plus
    /// Month unique, so several rows may share both.
    /// </summary>
    public class EfCoreSectionMonthlyRepository : EfCoreRepository<WaterSupervisionDbContext, SectionMonthly, Guid>, ISectionMonthlyRepository, ITransientDependency
    {
        public EfCoreSectionMonthlyRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.SectionNewContacters
{
    /// <summary>
    /// Backs ISectionNewContacterRepository with only the inherited generic operations.
    /// </summary>
    public class EfCoreSectionNewContacterRepository : EfCoreRepository<WaterSupervisionDbContext, SectionNewContacter, Guid>, ISectionNewContacterRepository, ITransientDependency
    {
        public EfCoreSectionNewContacterRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.SectionWhiteLists
{
    /// <summary>
    /// Backs ISectionWhiteListRepository; its rows may carry a null SectionID.
    /// </summary>
    public class EfCoreSectionWhiteListRepository : EfCoreRepository<WaterSupervisionDbContext, SectionWhiteList, Guid>, ISectionWhiteListRepository, ITransientDependency
    {
        public EfCoreSectionWhiteListRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Supervisions
{
    /// <summary>
    /// Backs ISupervisionRepository; every stored inspection carries a SectionID, since that
    /// property is a non-nullable Guid.
    /// </summary>
    public class EfCoreSupervisionRepository : EfCoreRepository<WaterSupervisionDbContext, Supervision, Guid>, ISupervisionRepository, ITransientDependency
    {
        public EfCoreSupervisionRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.Supervisors
{
    /// <summary>
    /// Backs ISupervisorRepository; supervisors have no CascadeId and no section link, unlike most
    /// entities here.
    /// </summary>
    public class EfCoreSupervisorRepository : EfCoreRepository<WaterSupervisionDbContext, Supervisor, Guid>, ISupervisorRepository, ITransientDependency
    {
        public EfCoreSupervisorRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace Sylavex.WaterSupervision.WhiteLists
{
    /// <summary>
    /// Backs IWhiteListRepository, whose entity is separate from IsjWhiteList even though both hold
    /// ContacterName and ContacterMob.
    /// </summary>
    public class EfCoreWhiteListRepository : EfCoreRepository<WaterSupervisionDbContext, WhiteList, Guid>, IWhiteListRepository, ITransientDependency
    {
        public EfCoreWhiteListRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
        {
        }
    }
}
