/*
 * An attendance record is a Guid-keyed aggregate with a creation time and a CascadeId. One row
 * ties a platform project (PrjId, IsjPrjId) to a person (UserId, UserName) on PassDate, with
 * InFirst, OutLast and Result kept as strings and FlagAttendance as a bool.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.RealNameAttendances;

/// <summary>实名制考勤: one person's attendance on one day at a project of the attendance platform.</summary>
public class RealNameAttendance : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string PrjId { get; set; }
    public string IsjPrjId { get; set; }
    public string IsjProjectName { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string WorkClassId { get; set; }
    public string WorkClassName { get; set; }
    /// <summary>
    /// PassDate is non-nullable, so a row that never sets it holds DateTime.MinValue.
    /// </summary>
    public DateTime PassDate { get; set; }
    public string InFirst { get; set; }
    public string OutLast { get; set; }
    public string Result { get; set; }
    public bool FlagAttendance { get; set; }
    public string Remarks { get; set; }
    public string CascadeId { get; set; }

    // Read by GetPaginatedListAsync and Convert (the personnel-register version of the service).
    public Guid? ManagementPlatformId { get; set; }
    public string PersonnelType { get; set; }
    public string StaffNumber { get; set; }
    public string Name { get; set; }
    public string Gender { get; set; }
    public string IdentityCardNumber { get; set; }
    /// <summary>
    /// MasterSlaveIndicator is a plain bool, so rows that never set it read as false rather than
    /// unknown.
    /// </summary>
    public bool MasterSlaveIndicator { get; set; }

    public DateTime CreationTime { get; set; }
}
