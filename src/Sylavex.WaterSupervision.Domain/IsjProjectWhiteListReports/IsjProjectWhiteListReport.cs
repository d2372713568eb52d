using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports;

/// <summary>The attendance platform's white-list report of a project, matched to a section by PrjId.</summary>
public class IsjProjectWhiteListReport : AggregateRoot<Guid>, IHasCreationTime
{
    public DateTime CreationTime { get; set; }

    /// <summary>The platform's project id; Section.PrjId holds the same.</summary>
    public string PrjId { get; set; }
    public string SectionNumber { get; set; }
    public string IsjStatus { get; set; }
}
