using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;

/// <summary>A IsjProjectWhiteListReport as the services return it.</summary>
public class IsjProjectWhiteListReportDto : EntityDto<Guid>
{
    /// <summary>The platform's project id; Section.PrjId holds the same.</summary>
    public string PrjId { get; set; }
    public string SectionNumber { get; set; }
    public string IsjStatus { get; set; }
}
