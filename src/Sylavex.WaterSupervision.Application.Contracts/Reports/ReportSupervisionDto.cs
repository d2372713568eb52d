namespace Sylavex.WaterSupervision;

/// <summary>A row of the inspections-by-topic report: inspections of city (市) and district sections.</summary>
public class ReportSupervisionDto
{
    public int ReportNumber { get; set; }
    public string SupervisionTopic { get; set; }
    public int SupervisionSum { get; set; }
    public int BureauSum { get; set; }
    public int DistrictSum { get; set; }
}
