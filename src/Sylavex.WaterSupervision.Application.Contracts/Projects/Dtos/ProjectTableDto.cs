/*
 * A project as a table row: its identity and names, managing authority, owner and trusteeship
 * text, plus district and section names already joined into display strings, and the same
 * per-status counters the create DTO holds.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Projects.Dtos;

/// <summary>A Project as a table row.</summary>
public class ProjectTableDto : EntityDto<Guid>
{
    public string ProjectNumber { get; set; }
    public string ProjectName { get; set; }
    public string ProjectNameShort { get; set; }
    /// <summary>"市" or the district ("福田", ...) that manages the project.</summary>
    public string WaterManagementInformationShort { get; set; }
    public string SectionStatus { get; set; }
    public string SupervisingAuthorityInformation { get; set; }
    /// <summary>"company/contacter/mobile".</summary>
    public string OwnerCompanyInformation { get; set; }
    public string TrusteeshipInformation { get; set; }
    /// <summary>
    /// The same int as in CreateUpdateProjectDto; 0 when unset.
    /// </summary>
    public int ProjectTimeType { get; set; }
    /// <summary>
    /// Kept as a code next to the readable ProjectDistrict, so rows can be matched by code while
    /// the text is shown.
    /// </summary>
    public string DistrictCode { get; set; }
    /// <summary>District name and address.</summary>
    public string ProjectDistrict { get; set; }
    /// <summary>建设单位.</summary>
    public string ProjectBuildUnit { get; set; }
    /// <summary>The names of the project's sections, comma separated.</summary>
    public string SectionNames { get; set; }
    /// <summary>
    /// All counters are ints, so a row without them serialises as 0, not as an empty cell.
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
}
