namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;

/// <summary>What creates or updates a IsjProjectWhiteListReport; also the row type of its text import.</summary>
public class CreateUpdateIsjProjectWhiteListReportDto
{
    /// <summary>The platform's project id; Section.PrjId holds the same.</summary>
    public string PrjId { get; set; }
    public string SectionNumber { get; set; }
    public string IsjStatus { get; set; }
}
