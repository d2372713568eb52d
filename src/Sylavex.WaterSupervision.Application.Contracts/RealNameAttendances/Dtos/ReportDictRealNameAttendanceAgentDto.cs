/*
 * Holds one row of the real-name attendance report as settable properties: identity and period as
 * ints, a section count, then the manager, supervision and section rates and averages as doubles.
 */
namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>The monthly report's row (day = 0): the columns of WaterSupervisionConsts.DictRealNameAttendanceReport.</summary>
public class ReportDictRealNameAttendanceAgentDto
{
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    /// <summary>
    /// This is the only count column, and every column after it is a double.
    /// </summary>
    public int SectionSumBuilding { get; set; }
    public double ManagerInputRate { get; set; }
    public double ManagerAttendanceAverage { get; set; }
    public double ManagerPassRate { get; set; }
    public double SupervisionInputRate { get; set; }
    public double SupervisionAttendanceAverage { get; set; }
    public double SupervisionPassRate { get; set; }
    public double SectionPassRate { get; set; }
}
