/*
 * Registers AutoMapper type maps that turn domain entities, their read DTOs and their
 * create/update DTOs into each other for each business area of the application. Most areas follow
 * one pattern: entity to read DTO, create/update DTO to entity, read DTO to select and table
 * shapes, and a two-way map between read DTO and create/update DTO. Members are paired by name
 * unless a ForMember call says otherwise, so renaming a property on one side stops that value
 * being copied. A closing block adds read-DTO-to-entity maps for list updates and deletes, and a
 * few areas add chained maps such as external attendance data into the attendance create DTO.
 */
using AutoMapper;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Companys.Dtos;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Contacters.Dtos;
using Sylavex.WaterSupervision.WhiteLists;
using Sylavex.WaterSupervision.WhiteLists.Dtos;
using Sylavex.WaterSupervision.IsjWhiteLists;
using Sylavex.WaterSupervision.IsjWhiteLists.Dtos;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.Supervisions.Dtos;
using Sylavex.WaterSupervision.Locations;
using Sylavex.WaterSupervision.Locations.Dtos;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.RiskSources.Dtos;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.Hazards.Dtos;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Sections.Dtos;
using Sylavex.WaterSupervision.Supervisors;
using Sylavex.WaterSupervision.Supervisors.Dtos;
using Sylavex.WaterSupervision.SectionWhiteLists;
using Sylavex.WaterSupervision.SectionWhiteLists.Dtos;
using Sylavex.WaterSupervision.SectionNewContacters;
using Sylavex.WaterSupervision.SectionNewContacters.Dtos;
using Sylavex.WaterSupervision.RectificationNotices;
using Sylavex.WaterSupervision.RectificationNotices.Dtos;
using Sylavex.WaterSupervision.RectificationReplys;
using Sylavex.WaterSupervision.RectificationReplys.Dtos;
using Sylavex.WaterSupervision.SectionMonthlys;
using Sylavex.WaterSupervision.SectionMonthlys.Dtos;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.AutoMapper;
using Sylavex.WaterSupervision.RealNameAttendances;
using Sylavex.WaterSupervision.Experts;
using Sylavex.WaterSupervision.Experts.Dtos;
using Sylavex.WaterSupervision.FeatureUndergroundExcavations;
using Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;
using Sylavex.WaterSupervision.SectionEmergencys;
using Sylavex.WaterSupervision.SectionEmergencys.Dtos;
using Sylavex.WaterSupervision.SectionHolidays;
using Sylavex.WaterSupervision.SectionHolidays.Dtos;
using Sylavex.WaterSupervision.DutyInfoOccupationals;
using Sylavex.WaterSupervision.DutyInfoOccupationals.Dtos;
using Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;
using Sylavex.WaterSupervision.DutyInfoProfessionals;
using Sylavex.WaterSupervision.DutyInfoRecords.Dtos;
using Sylavex.WaterSupervision.DutyInfoRecords;
using Sylavex.WaterSupervision.DutyInfoWorks;
using Sylavex.WaterSupervision.DutyInfoWorks.Dtos;

namespace Sylavex.WaterSupervision;

/// <summary>
/// Deriving from Profile lets these maps be loaded as one group by the AutoMapper configuration
/// that includes this profile; every map is declared in the constructor, so none takes effect until
/// the profile is instantiated.
/// </summary>
public class WaterSupervisionApplicationAutoMapperProfile : Profile
{
    /// <summary>
    /// Each CreateMap call registers one direction only, so a conversion needed both ways must be
    /// declared twice or carry ReverseMap; Project and CreateUpdateProjectDto, for example, get
    /// their two directions from separate calls at the start and the end of this constructor.
    /// </summary>
    public WaterSupervisionApplicationAutoMapperProfile()
    {
        //实体映射Dto
        CreateMap<Project, ProjectDto>();
        // Builds a new Project from the input DTO by copying same-named members; entity members
        // with no counterpart in the DTO keep whatever value the entity's construction gives them.
        CreateMap<CreateUpdateProjectDto, Project>();//用于Insert/InsertBatch时的实体映射
        // The select DTO is produced only from the read DTO, so a value must first reach
        // ProjectDto to appear in it; the table DTO can be built either from ProjectDto or
        // straight from Project.
        CreateMap<ProjectDto, ProjectSelectDto>();
        CreateMap<ProjectDto, ProjectTableDto>();
        // ReverseMap also registers CreateUpdateProjectDto to ProjectDto, so an update input can
        // become a read DTO and a read DTO can become an update input, both by name matching.
        CreateMap<ProjectDto, CreateUpdateProjectDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射

        //table
        CreateMap<Project, ProjectTableDto>();
        // Copies a Project's same-named members into AddProjectUserOrgEto; Section gets the
        // matching map into AddSectionUserOrgEto further down.
        CreateMap<Project, AddProjectUserOrgEto>();


        //实体映射Dto
        CreateMap<Section, SectionDto>();
        CreateMap<CreateUpdateSectionDto, Section>();//用于Insert/InsertBatch时的实体映射
        CreateMap<SectionDto, SectionSelectDto>();
        CreateMap<SectionDto, SectionTableDto>();
        // Section is the only area here with a second table shape, SectionTableFycDto, which is
        // also filled from SectionDto by name.
        CreateMap<SectionDto, SectionTableFycDto>();
        CreateMap<SectionDto, CreateUpdateSectionDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //table
        CreateMap<Section, SectionTableDto>();
        CreateMap<Section, AddSectionUserOrgEto>();


        //实体映射Dto
        CreateMap<Company, CompanyDto>();
        CreateMap<CreateUpdateCompanyDto, Company>();//用于Insert/InsertBatch时的实体映射
        CreateMap<CompanyDto, CompanySelectDto>();
        CreateMap<CompanyDto, CompanyTableDto>();
        CreateMap<CompanyDto, CreateUpdateCompanyDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<Contacter, ContacterDto>();
        CreateMap<CreateUpdateContacterDto, Contacter>();//用于Insert/InsertBatch时的实体映射
        CreateMap<ContacterDto, ContacterSelectDto>();
        CreateMap<ContacterDto, ContacterTableDto>();
        CreateMap<ContacterDto, CreateUpdateContacterDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<WhiteList, WhiteListDto>();
        CreateMap<CreateUpdateWhiteListDto, WhiteList>();//用于Insert/InsertBatch时的实体映射
        CreateMap<WhiteListDto, WhiteListSelectDto>();
        CreateMap<WhiteListDto, WhiteListTableDto>();
        CreateMap<WhiteListDto, CreateUpdateWhiteListDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<IsjWhiteList, IsjWhiteListDto>();
        CreateMap<CreateUpdateIsjWhiteListDto, IsjWhiteList>();//用于Insert/InsertBatch时的实体映射
        CreateMap<IsjWhiteListDto, IsjWhiteListSelectDto>();
        CreateMap<IsjWhiteListDto, IsjWhiteListTableDto>();
        CreateMap<IsjWhiteListDto, CreateUpdateIsjWhiteListDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<IsjProjectWhiteListReport, IsjProjectWhiteListReportDto>();
        CreateMap<CreateUpdateIsjProjectWhiteListReportDto, IsjProjectWhiteListReport>();//用于Insert/InsertBatch时的实体映射
        CreateMap<IsjProjectWhiteListReportDto, IsjProjectWhiteListReportSelectDto>();
        CreateMap<IsjProjectWhiteListReportDto, IsjProjectWhiteListReportTableDto>();
        CreateMap<IsjProjectWhiteListReportDto, CreateUpdateIsjProjectWhiteListReportDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<Supervision, SupervisionDto>();
        CreateMap<CreateUpdateSupervisionDto, Supervision>();//用于Insert/InsertBatch时的实体映射
        CreateMap<SupervisionDto, SupervisionSelectDto>();
        CreateMap<SupervisionDto, SupervisionTableDto>();
        CreateMap<SupervisionDto, CreateUpdateSupervisionDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<Location, LocationDto>();
        // Unlike most areas, Location's create/update DTO maps both ways with the entity, so an
        // entity can be turned straight into CreateUpdateLocationDto; the read-DTO pair below also
        // runs in both directions.
        CreateMap<CreateUpdateLocationDto, Location>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync时的实体映射
        CreateMap<LocationDto, LocationSelectDto>();
        CreateMap<LocationDto, LocationTableDto>();
        CreateMap<LocationDto, CreateUpdateLocationDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<RiskSource, RiskSourceDto>();
        CreateMap<CreateUpdateRiskSourceDto, RiskSource>();//用于Insert/InsertBatch时的实体映射
        CreateMap<RiskSourceDto, RiskSourceSelectDto>();
        CreateMap<RiskSourceDto, RiskSourceTableDto>();
        CreateMap<RiskSourceDto, CreateUpdateRiskSourceDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射

        // RiskSource table rows can also be built directly from the entity, skipping
        // RiskSourceDto, alongside the DTO-based table map above.
        CreateMap<RiskSource, RiskSourceTableDto>();

        //实体映射Dto
        CreateMap<Hazard, HazardDto>();
        CreateMap<CreateUpdateHazardDto, Hazard>();//用于Insert/InsertBatch时的实体映射
        CreateMap<HazardDto, HazardSelectDto>();
        CreateMap<HazardDto, HazardTableDto>();
        CreateMap<HazardDto, CreateUpdateHazardDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<Supervisor, SupervisorDto>();
        CreateMap<CreateUpdateSupervisorDto, Supervisor>();//用于Insert/InsertBatch时的实体映射
        CreateMap<SupervisorDto, SupervisorSelectDto>();
        CreateMap<SupervisorDto, SupervisorTableDto>();
        CreateMap<SupervisorDto, CreateUpdateSupervisorDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<SectionWhiteList, SectionWhiteListDto>();
        CreateMap<CreateUpdateSectionWhiteListDto, SectionWhiteList>();//用于Insert/InsertBatch时的实体映射
        CreateMap<SectionWhiteListDto, SectionWhiteListSelectDto>();
        CreateMap<SectionWhiteListDto, SectionWhiteListTableDto>();
        CreateMap<SectionWhiteListDto, CreateUpdateSectionWhiteListDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<SectionNewContacter, SectionNewContacterDto>();
        CreateMap<CreateUpdateSectionNewContacterDto, SectionNewContacter>();//用于Insert/InsertBatch时的实体映射
        CreateMap<SectionNewContacterDto, SectionNewContacterSelectDto>();
        CreateMap<SectionNewContacterDto, SectionNewContacterTableDto>();
        CreateMap<SectionNewContacterDto, CreateUpdateSectionNewContacterDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto


        //实体映射Dto
        CreateMap<RectificationNotice, RectificationNoticeDto>();
        CreateMap<CreateUpdateRectificationNoticeDto, RectificationNotice>();//用于Insert/InsertBatch时的实体映射
        CreateMap<RectificationNoticeDto, RectificationNoticeSelectDto>();
        CreateMap<RectificationNoticeDto, RectificationNoticeTableDto>();
        CreateMap<RectificationNoticeDto, CreateUpdateRectificationNoticeDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<RectificationReply, RectificationReplyDto>();
        CreateMap<CreateUpdateRectificationReplyDto, RectificationReply>();//用于Insert/InsertBatch时的实体映射
        CreateMap<RectificationReplyDto, RectificationReplySelectDto>();
        CreateMap<RectificationReplyDto, RectificationReplyTableDto>();
        CreateMap<RectificationReplyDto, CreateUpdateRectificationReplyDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射

        // Seeds a monthly-report input from a Section: the section's Id goes into SectionID, which
        // name matching would not pair, and other members with equal names come across as usual.
        // Example: a Section whose Id is G yields a CreateUpdateSectionMonthlyDto whose SectionID
        // is G, which the CreateUpdateSectionMonthlyDto to SectionMonthly map then carries into a
        // new entity.
        CreateMap<Section, CreateUpdateSectionMonthlyDto>()
            .ForMember(dest => dest.SectionID, opt => opt.MapFrom(src => src.Id));//用于Insert/InsertBatch时的实体映射
        CreateMap<SectionMonthly, SectionMonthlyDto>();
        CreateMap<CreateUpdateSectionMonthlyDto, SectionMonthly>();//用于Insert/InsertBatch时的实体映射
        // With ReverseMap this gives both CreateUpdateSectionMonthlyDto to SectionMonthlyDto and
        // back; the create/update DTO is written as the source here, the opposite order to other
        // areas, but the resulting pair of maps is the same.
        CreateMap<CreateUpdateSectionMonthlyDto, SectionMonthlyDto>().ReverseMap();//用于UpdateAsync/UpdateBatch时的Dto映射


        //实体映射Dto
        CreateMap<RealNameAttendance, RealNameAttendanceDto>();
        CreateMap<CreateUpdateRealNameAttendanceDto, RealNameAttendance>();//用于Insert/InsertBatch时的实体映射
        // AttendanceInform names its members in lower camel case; each ForMember ties one of six
        // of them (outLast, prjId, inFirst, passDate, userId, result) to its PascalCase member on
        // the create DTO, so that pairing does not rest on name matching, while any other members
        // still match by name. The resulting DTO can then go through the
        // CreateUpdateRealNameAttendanceDto to RealNameAttendance map, so external attendance data
        // reaches the entity in two mapping steps.
        CreateMap<AttendanceInform, CreateUpdateRealNameAttendanceDto>()
            .ForMember(dest => dest.OutLast, opt => opt.MapFrom(src => src.outLast))
            .ForMember(dest => dest.PrjId, opt => opt.MapFrom(src => src.prjId))
            .ForMember(dest => dest.InFirst, opt => opt.MapFrom(src => src.inFirst))
            .ForMember(dest => dest.PassDate, opt => opt.MapFrom(src => src.passDate))
            .ForMember(dest => dest.UserId, opt => opt.MapFrom(src => src.userId))
            .ForMember(dest => dest.Result, opt => opt.MapFrom(src => src.result));//用于Insert/InsertBatch时的实体映射

        // Starts an attendance table row from a section table row by copying members with equal
        // names; members that exist only on the attendance row are not set by this map.
        CreateMap<SectionTableDto, RealNameAttendanceTableDto>();

        // The agent and warning variants are each derived from a base attendance shape by name
        // matching, so a member added to the base DTO reaches a variant only if the variant
        // declares a member with the same name.
        CreateMap<RealNameAttendanceTableDto, RealNameAttendanceTableAgentDto>();

        CreateMap<ReportDictRealNameAttendanceDto, ReportDictRealNameAttendanceAgentDto>();

        CreateMap<ReportDictRealNameAttendanceDto, ReportDictRealNameAttendanceWarnDto>();



        //实体映射Dto
        CreateMap<Expert, ExpertDto>();
        CreateMap<ExpertDto, ExpertTableDto>();
        CreateMap<ExpertDto, ExpertSelectDto>();
        // ReverseMap here adds Expert to CreateUpdateExpertDto alongside the insert direction, so
        // this one call serves inserts and the update path; ExpertDto to Expert is declared
        // separately in the list-operation block.
        CreateMap<CreateUpdateExpertDto, Expert>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<FeatureUndergroundExcavation, FeatureUndergroundExcavationDto>();
        // Excavation table and select shapes are built straight from the entity here and again
        // from the read DTO near the end of this constructor, so both sources are supported.
        CreateMap<FeatureUndergroundExcavation, FeatureUndergroundExcavationTableDto>();
        CreateMap<FeatureUndergroundExcavation, FeatureUndergroundExcavationSelectDto>();
        CreateMap<CreateUpdateFeatureUndergroundExcavationDto, FeatureUndergroundExcavation>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<SectionEmergency, SectionEmergencyDto>();
        CreateMap<SectionEmergencyDto, SectionEmergencyTableDto>();
        CreateMap<SectionEmergencyDto, SectionEmergencySelectDto>();
        CreateMap<CreateUpdateSectionEmergencyDto, SectionEmergency>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<SectionHoliday, SectionHolidayDto>();
        CreateMap<SectionHolidayDto, SectionHolidayTableDto>();
        CreateMap<SectionHolidayDto, SectionHolidaySelectDto>();
        CreateMap<CreateUpdateSectionHolidayDto, SectionHoliday>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<DutyInfoOccupational, DutyInfoOccupationalDto>();
        CreateMap<DutyInfoOccupationalDto, DutyInfoOccupationalTableDto>();
        CreateMap<DutyInfoOccupationalDto, DutyInfoOccupationalSelectDto>();
        CreateMap<CreateUpdateDutyInfoOccupationalDto, DutyInfoOccupational>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<DutyInfoProfessionalDto, DutyInfoProfessionalTableDto>();
        CreateMap<DutyInfoProfessionalDto, DutyInfoProfessionalSelectDto>();
        CreateMap<DutyInfoProfessional, DutyInfoProfessionalDto>();
        CreateMap<CreateUpdateDutyInfoProfessionalDto, DutyInfoProfessional>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto


        //实体映射Dto

        CreateMap<DutyInfoRecord, DutyInfoRecordDto>();
        CreateMap<DutyInfoRecordDto, DutyInfoRecordTableDto>();
        CreateMap<DutyInfoRecordDto, DutyInfoRecordSelectDto>();
        CreateMap<CreateUpdateDutyInfoRecordDto, DutyInfoRecord>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射


        //实体映射Dto
        CreateMap<DutyInfoWork, DutyInfoWorkDto>();
        CreateMap<DutyInfoWorkDto, DutyInfoWorkTableDto>();
        CreateMap<DutyInfoWorkDto, DutyInfoWorkSelectDto>();
        CreateMap<CreateUpdateDutyInfoWorkDto, DutyInfoWork>().ReverseMap();//用于Insert/InsertBatch、UpdateAsync、UpdateBatch时的实体映射和Dto映射

        //PutList、DeleteList 时由 Dto 映射回实体
        CreateMap<CompanyDto, Company>();
        CreateMap<ContacterDto, Contacter>();
        CreateMap<ProjectDto, Project>();
        CreateMap<SectionDto, Section>();
        CreateMap<SupervisionDto, Supervision>();
        CreateMap<SupervisorDto, Supervisor>();
        CreateMap<HazardDto, Hazard>();
        CreateMap<RiskSourceDto, RiskSource>();
        CreateMap<LocationDto, Location>();
        CreateMap<ExpertDto, Expert>();
        CreateMap<RectificationNoticeDto, RectificationNotice>();
        CreateMap<RectificationReplyDto, RectificationReply>();
        CreateMap<SectionEmergencyDto, SectionEmergency>();
        CreateMap<SectionHolidayDto, SectionHoliday>();
        CreateMap<DutyInfoOccupationalDto, DutyInfoOccupational>();
        CreateMap<DutyInfoProfessionalDto, DutyInfoProfessional>();
        CreateMap<DutyInfoRecordDto, DutyInfoRecord>();
        CreateMap<DutyInfoWorkDto, DutyInfoWork>();
        CreateMap<FeatureUndergroundExcavationDto, FeatureUndergroundExcavation>();
        CreateMap<RealNameAttendanceDto, RealNameAttendance>();
        // Read-DTO sources for the excavation select and table shapes, complementing the
        // entity-sourced maps declared with that area above.
        CreateMap<FeatureUndergroundExcavationDto, FeatureUndergroundExcavationSelectDto>();
        CreateMap<FeatureUndergroundExcavationDto, FeatureUndergroundExcavationTableDto>();
        // Lets an excavation create/update input be turned directly into a read DTO without
        // passing through the entity.
        CreateMap<CreateUpdateFeatureUndergroundExcavationDto, FeatureUndergroundExcavationDto>();
        // Turns a stored Project back into its create/update input, the opposite direction of the
        // insert map declared at the top of the constructor.
        CreateMap<Project, CreateUpdateProjectDto>();
    }
}
