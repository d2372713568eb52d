using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Sections;

/// <summary>A bid section of a project: the unit that is built, supervised and attended.</summary>
public class Section : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public DateTime CreationTime { get; set; }
    public string CascadeId { get; set; }

    public string SectionNumber { get; set; }
    public string BidSectionCode { get; set; }
    public string SectionName { get; set; }
    public string SectionNameShort { get; set; }
    public string FullSectionName { get; set; }
    public string FullSectionNameShort { get; set; }
    public bool FlagBidSection { get; set; }
    public string Remarks { get; set; }

    public Guid? ProjectID { get; set; }
    public string ProjectNumber { get; set; }
    public string ProjectNameShort { get; set; }

    /// <summary>"市" or the district ("福田", ...) that manages the section.</summary>
    public string WaterManagementInformationShort { get; set; }
    /// <summary>The owner's sector (district) that the real-name attendance report rolls up by.</summary>
    public string OwnerSectorInformation { get; set; }
    /// <summary>在建, 长期停工, 已完工 or 已验收.</summary>
    public string SectionStatus { get; set; }
    public bool FlagPushCommonService { get; set; }

    // "company/contacter/mobile" of each party, with its company and contacter.
    public string OwnerCompanyInformation { get; set; }
    public Guid? OwnerCompanyID { get; set; }
    public Guid? OwnerContacterID { get; set; }
    public string InspectCompanyInformation { get; set; }
    public Guid? InspectCompanyID { get; set; }
    public Guid? InspectContacterID { get; set; }
    public string BuildCompanyInformation { get; set; }
    public Guid? BuildCompanyID { get; set; }
    public Guid? BuildContacterID { get; set; }
    public string AgentCompanyInformation { get; set; }
    public Guid? AgentCompanyID { get; set; }
    public Guid? AgentContacterID { get; set; }

    // Sums kept up to date by the supervision, risk-source, hazard and reply services.
    public int SupervisionSum { get; set; }
    public int DangerousProjectSum { get; set; }
    public int DangerousProjectBuildingSum { get; set; }
    public int RiskSourceSum { get; set; }
    public int RiskSourceBuildingSum { get; set; }
    public int HazardSum { get; set; }
    public int ReplySum { get; set; }

    // Monthly progress.
    public decimal? SectionSumAmountAlreadyCurrent { get; set; }
    public decimal? SectionSumAmountAlready { get; set; }
    public decimal? SectionSumAmountMonth { get; set; }
    /// <summary>形象进度.</summary>
    public string SectionProgress { get; set; }
    /// <summary>当前完成情况.</summary>
    public string CurrentCompletionSituation { get; set; }
    /// <summary>白名单人数.</summary>
    public int? WhiteListTotalNumber { get; set; }
    public DateTime? DateSectionAcceptance { get; set; }
    public DateTime? DateSectionComplete { get; set; }

    // The real-name attendance platforms' project ids and status.
    public Guid? IsjPrjId { get; set; }
    public string PrjId { get; set; }
    public string IsjStatus { get; set; }
}
