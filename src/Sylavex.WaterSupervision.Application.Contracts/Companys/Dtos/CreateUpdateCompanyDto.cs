namespace Sylavex.WaterSupervision.Companys.Dtos;

/// <summary>What creates or updates a Company; also the row type of its text import.</summary>
public class CreateUpdateCompanyDto
{
    public string CompanyNumber { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameShort { get; set; }
}
