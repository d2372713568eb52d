/*
 * Carries, per section and month, the project manager and chief supervisor, their attendance sums
 * as text, per-role flags and warning texts, plus the project-level FlagAttendance and
 * WarnProject. The section's project is named on both sides: PrjId for the local project, IsjPrjId
 * and IsjProjectName for the platform's. The second group of fields is used by the
 * river-statistics listing.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>One section's attendance of its project manager and chief supervisor in a month (made from SectionTableDto).</summary>
public class RealNameAttendanceTableDto : EntityDto<Guid>
{
    public string ProjectNumber { get; set; }
    public string SectionNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    public string SectionStatus { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public string OwnerCompanyInformation { get; set; }
    public string OwnerSectorInformation { get; set; }
    public string PrjId { get; set; }
    public string IsjPrjId { get; set; }
    public string IsjProjectName { get; set; }
    /// <summary>
    /// Year and Month together pick the month the sums cover; both are 0 if unset.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public string ManagerUserName { get; set; }
    /// <summary>
    /// Text rather than an int, while FlagManagerAttendance holds the yes-or-no result for the same
    /// person.
    /// </summary>
    public string ManagerAttendanceSum { get; set; }
    public bool FlagManagerAttendance { get; set; }
    public string WarnManager { get; set; }
    public string SupervisionUserName { get; set; }
    public string SupervisionAttendanceSum { get; set; }
    public bool FlagSupervisionAttendance { get; set; }
    public string WarnSupervision { get; set; }
    /// <summary>
    /// A separate bool; nothing in this DTO derives it from FlagManagerAttendance and
    /// FlagSupervisionAttendance.
    /// </summary>
    public bool FlagAttendance { get; set; }
    public string WarnProject { get; set; }

    // Set by GetTableListAsync (the river-statistics version of the service).
    public string Name { get; set; }
    /// <summary>
    /// RiverType, Title and Date are strings; Date is not a DateTime, so its format is whatever the
    /// filling code writes.
    /// </summary>
    public string RiverType { get; set; }
    public string Title { get; set; }
    public string Date { get; set; }
    /// <summary>
    /// The IsCount fields pair one by one with the Count fields below, from province down to
    /// village.
    /// </summary>
    public int ProvinceIsCount { get; set; }
    public int CityIsCount { get; set; }
    public int CountyIsCount { get; set; }
    public int TownIsCount { get; set; }
    public int VillageIsCount { get; set; }
    public int ProvinceCount { get; set; }
    public int CityCount { get; set; }
    public int CountyCount { get; set; }
    public int TownCount { get; set; }
    public int VillageCount { get; set; }
    /// <summary>
    /// AllCount sits beside the level counts; the DTO does not compute it from them.
    /// </summary>
    public int AllCount { get; set; }
    /// <summary>
    /// RealNameFlagCount, UnComCount and ComCount are plain ints and default to 0.
    /// </summary>
    public int RealNameFlagCount { get; set; }
    public int UnComCount { get; set; }
    public int ComCount { get; set; }
}
