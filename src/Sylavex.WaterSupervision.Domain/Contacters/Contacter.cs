using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Contacters;

/// <summary>A contact person of a company; a duty holder when hazard records name him.</summary>
public class Contacter : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public DateTime CreationTime { get; set; }
    public string CascadeId { get; set; }

    public string ContacterNumber { get; set; }
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
    /// <summary>"name/mobile".</summary>
    public string ContacterInformation { get; set; }
    public string IdentityNumber { get; set; }
    public Guid? CompanyID { get; set; }
    public string CompanyNameShort { get; set; }
    public string Remarks { get; set; }
    /// <summary>Whether the contacter is responsible (负责人) in a duty record.</summary>
    public bool FlagDuty { get; set; }
    public int DutySum { get; set; }
    public int DutyMajorSum { get; set; }
}
