/*
 * Holds a subset of RealNameAttendanceTableDto's values, without its project ids, owner fields and
 * river statistics, so a detail-sheet row can be filled from a table row field by field.
 */
namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>A row of the attendance report's detail sheet: the columns of its excel headers.</summary>
public class RealNameAttendanceTableAgentDto
{
    public string ProjectNumber { get; set; }
    public string SectionNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    public string SectionStatus { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public string ManagerUserName { get; set; }
    /// <summary>
    /// Attendance sums are strings, not ints, here and in the table DTO, so they may carry text as
    /// well as a number.
    /// </summary>
    public string ManagerAttendanceSum { get; set; }
    public bool FlagManagerAttendance { get; set; }
    public string WarnManager { get; set; }
    public string SupervisionUserName { get; set; }
    public string SupervisionAttendanceSum { get; set; }
    public bool FlagSupervisionAttendance { get; set; }
    public string WarnSupervision { get; set; }
    public bool FlagAttendance { get; set; }
    public string WarnProject { get; set; }
}
