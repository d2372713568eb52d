/*
 * Input of one person's attendance on a project: the project by PrjId and by the platform's
 * IsjPrjId and name, the person and work class, the pass date with InFirst and OutLast as text,
 * the result and flag, plus the personnel-register fields.
 */
namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

public class CreateUpdateRealNameAttendanceDto
{
    public string PrjId { get; set; }
    public string IsjPrjId { get; set; }
    public string IsjProjectName { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string WorkClassId { get; set; }
    public string WorkClassName { get; set; }
    /// <summary>
    /// Not nullable, so a missing date arrives as DateTime.MinValue instead of null.
    /// </summary>
    public DateTime PassDate { get; set; }
    public string InFirst { get; set; }
    public string OutLast { get; set; }
    public string Result { get; set; }
    public bool FlagAttendance { get; set; }
    /// <summary>On AddByDtos: the month's day bitmap ("0110…", '1' = present on that day).</summary>
    public string Remarks { get; set; }
    public string CascadeId { get; set; }

    // The personnel-register fields that GetPaginatedListAsync filters on.
    public Guid? ManagementPlatformId { get; set; }
    public string PersonnelType { get; set; }
    public string StaffNumber { get; set; }
    public string Name { get; set; }
    public string Gender { get; set; }
    public string IdentityCardNumber { get; set; }
    public bool MasterSlaveIndicator { get; set; }
}
