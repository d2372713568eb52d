using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Sections.Dtos;

/// <summary>A Section as a table row.</summary>
public class SectionTableDto : EntityDto<Guid>
{
    public string SectionNumber { get; set; }
    public string FullSectionName { get; set; }
    public string FullSectionNameShort { get; set; }
    public Guid? ProjectID { get; set; }
    public string ProjectNumber { get; set; }
    public string ProjectNameShort { get; set; }
    /// <summary>"市" or the district ("福田", ...) that manages the section.</summary>
    public string WaterManagementInformationShort { get; set; }
    /// <summary>The owner's sector (district) that the real-name attendance report rolls up by.</summary>
    public string OwnerSectorInformation { get; set; }
    /// <summary>在建, 长期停工, 已完工 or 已验收.</summary>
    public string SectionStatus { get; set; }
    public string OwnerCompanyInformation { get; set; }
    public string InspectCompanyInformation { get; set; }
    public string BuildCompanyInformation { get; set; }
    public string AgentCompanyInformation { get; set; }
    public Guid? IsjPrjId { get; set; }
    public string PrjId { get; set; }
    public string IsjStatus { get; set; }
    public int SupervisionSum { get; set; }
    public int DangerousProjectSum { get; set; }
    public int DangerousProjectBuildingSum { get; set; }
    public int RiskSourceSum { get; set; }
    public int RiskSourceBuildingSum { get; set; }
    public int HazardSum { get; set; }
    public int ReplySum { get; set; }
}
