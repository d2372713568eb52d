namespace Sylavex.WaterSupervision.Contacters.Dtos;

/// <summary>What creates or updates a Contacter; also the row type of its text import.</summary>
public class CreateUpdateContacterDto
{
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
