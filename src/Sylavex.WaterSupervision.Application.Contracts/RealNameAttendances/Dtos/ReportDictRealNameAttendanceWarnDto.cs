namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>The report's row up to a day (day != 0): the warning colours, the columns of WaterSupervisionConsts.DictRealNameAttendanceWarnReport.</summary>
public class ReportDictRealNameAttendanceWarnDto
{
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int SectionSumBuilding { get; set; }
    public double ManagerInputRate { get; set; }
    public double SupervisionInputRate { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
    public int Yellow { get; set; }
    public int Orange { get; set; }
    public int Red { get; set; }
}
