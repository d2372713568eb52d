using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;

/// <summary>A IsjProjectWhiteListReport in a select list.</summary>
public class IsjProjectWhiteListReportSelectDto : EntityDto<Guid>
{
    /// <summary>The platform's project id; Section.PrjId holds the same.</summary>
    public string PrjId { get; set; }
    public string SectionNumber { get; set; }
}
