/*
 * Holds one unit's row of the monthly attendance report. It has the same period, count and rate
 * columns as the agent row, followed by five int counts, one per warning colour from Green to Red.
 */
namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>A row of the monthly attendance report: one unit of WaterSupervisionConsts.DictSubordinate.</summary>
public class ReportDictRealNameAttendanceDto
{
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int SectionSumBuilding { get; set; }
    public double ManagerInputRate { get; set; }
    public double ManagerAttendanceAverage { get; set; }
    public double ManagerPassRate { get; set; }
    public double SupervisionInputRate { get; set; }
    public double SupervisionAttendanceAverage { get; set; }
    public double SupervisionPassRate { get; set; }
    public double SectionPassRate { get; set; }
    /// <summary>
    /// Green through Red are ints, so each colour column is a count rather than a flag.
    /// </summary>
    public int Green { get; set; }
    public int Blue { get; set; }
    public int Yellow { get; set; }
    public int Orange { get; set; }
    public int Red { get; set; }
}
