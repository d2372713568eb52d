namespace Sylavex.WaterSupervision.Projects.Dtos;

/// <summary>A row of the project report: the projects of a unit or district by status.</summary>
public class ReportProjectDto
{
    /// <summary>The row's DictSubordinate number.</summary>
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public string ProjectInformationNotGivenText { get; set; }
    public int ProjectSum { get; set; }
    public int ProjectSumBuilding { get; set; }
    public int ProjectSumStop { get; set; }
    public int ProjectSumComplete { get; set; }
    public int ProjectSumAcceptance { get; set; }
    // Projects that the water quality station supervises.
    public int ProjectSumWater { get; set; }
    public int ProjectSumBuildingWater { get; set; }
    public int ProjectSumStopWater { get; set; }
    public int ProjectSumCompleteWater { get; set; }
    // Supervised by the city station / by the district housing department.
    public int ProjectSumBuildingCity { get; set; }
    public int ProjectSumStopCity { get; set; }
    public int ProjectSumCompleteCity { get; set; }
    public int ProjectSumBuildingDistrict { get; set; }
    public int ProjectSumStopDistrict { get; set; }
    public int ProjectSumCompleteDistrict { get; set; }
}
