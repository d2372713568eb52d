/*
 * Carries every field a project can be created or updated with, and each row of its text import.
 * Related units appear twice, as a nullable id and as a display string such as
 * OwnerCompanyInformation, and the DTO itself does not tie the two together. The Sum counters are
 * plain ints that become zero when omitted. The code, district and date fields at the end match
 * the filters GetInputDto keeps for the status-code project table.
 */
namespace Sylavex.WaterSupervision.Projects.Dtos;

/// <summary>What creates or updates a Project; also the row type of its text import.</summary>
public class CreateUpdateProjectDto
{
    public string ProjectNumber { get; set; }
    public string ProjectCode { get; set; }
    public string ProjectName { get; set; }
    public string ProjectNameShort { get; set; }
    public string ProjectType { get; set; }
    /// <summary>
    /// Nullable, so a blank budget stays null rather than becoming zero.
    /// </summary>
    public decimal? ProjectBudgetary { get; set; }
    public DateTime? DateProjectApproval { get; set; }
    /// <summary>
    /// Not nullable: an omitted time type arrives as 0.
    /// </summary>
    public int ProjectTimeType { get; set; }
    /// <summary>
    /// Nullable, unlike ProjectTimeType, so an unsorted project can be told apart from one with
    /// sort number 0.
    /// </summary>
    public int? SortNumber { get; set; }
    public string Remarks { get; set; }
    /// <summary>"市" or the district ("福田", ...) that manages the project.</summary>
    public string WaterManagementInformationShort { get; set; }
    public string SupervisingAuthorityInformation { get; set; }
    public string SectionStatus { get; set; }
    /// <summary>
    /// A plain bool, so a row or request that omits it means false.
    /// </summary>
    public bool FlagPushCommonService { get; set; }
    /// <summary>"company/contacter/mobile".</summary>
    public string OwnerCompanyInformation { get; set; }
    /// <summary>
    /// These ids sit beside OwnerCompanyInformation; a consumer that needs the owner must pick the
    /// id or the text.
    /// </summary>
    public Guid? OwnerCompanyID { get; set; }
    public Guid? OwnerContacterID { get; set; }
    public string WinBidCompanyInformation { get; set; }
    public Guid? WinBidCompanyId { get; set; }
    public string DesignPublishCompanyInformation { get; set; }
    public Guid? DesignPublishCompanyId { get; set; }
    public string CheckCompanyInformation { get; set; }
    public Guid? CheckCompanyId { get; set; }
    public string SuperviseCompanyInformation { get; set; }
    public Guid? SupervisingAuthorityId { get; set; }
    public string ConstructionCompanyInformation { get; set; }
    public Guid? ConstructionCompanyId { get; set; }
    public string TrusteeshipInformation { get; set; }
    /// <summary>
    /// Every count from here down is a non-nullable int, so a new project with no counts sent
    /// starts with each one at 0.
    /// </summary>
    public int SectionSum { get; set; }
    public int SectionSumBuilding { get; set; }
    public int SectionSumStop { get; set; }
    public int SectionSumComplete { get; set; }
    public int SectionSumAcceptance { get; set; }
    public int SupervisionSum { get; set; }
    public int DangerousProjectSum { get; set; }
    public int DangerousProjectBuildingSum { get; set; }
    public int RiskSourceSum { get; set; }
    public int RiskSourceBuildingSum { get; set; }
    public int HazardSum { get; set; }
    public int ReplySum { get; set; }
    public string ProjectStatusCode { get; set; }
    public string ProjectClassificationStandardCode { get; set; }
    public string PrincipalInformation { get; set; }
    public string Name { get; set; }
    public string Address { get; set; }
    public string District { get; set; }
    public string DistrictCode { get; set; }
    /// <summary>
    /// Real DateTime values here, while GetInputDto takes StartDate and EndDate as strings.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
