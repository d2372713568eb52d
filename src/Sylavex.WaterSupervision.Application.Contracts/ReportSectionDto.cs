namespace Sylavex.WaterSupervision;

/// <summary>A row of the section report: the sections of a unit or district by status, with their sums.</summary>
public class ReportSectionDto
{
    /// <summary>The row's DictSubordinate number.</summary>
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int ProjectSum { get; set; }
    public int SectionSum { get; set; }
    public int SectionSumBuilding { get; set; }
    public int SectionSumStop { get; set; }
    public int SectionSumComplete { get; set; }
    public int SectionSumAcceptance { get; set; }
    public int DangerousProjectBuildingSum { get; set; }
    public int RiskSourceBuildingSum { get; set; }
    public int SupervisionSum { get; set; }
    public int HazardSum { get; set; }
    public int ReplySum { get; set; }
}
