using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Contacters.Dtos;

/// <summary>A Contacter as a table row.</summary>
public class ContacterTableDto : EntityDto<Guid>
{
    public string ContacterNumber { get; set; }
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
    public string CompanyNameShort { get; set; }
    public string IdentityNumber { get; set; }
    /// <summary>Whether the contacter is responsible (负责人) in a duty record.</summary>
    public bool FlagDuty { get; set; }
    public int DutySum { get; set; }
    public int DutyMajorSum { get; set; }
    public string Remarks { get; set; }
}
