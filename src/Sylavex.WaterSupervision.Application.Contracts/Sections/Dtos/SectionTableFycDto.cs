/*
 * A section's row in the output value table: identity and status strings, nullable decimal
 * amounts, progress text, a nullable white-list total, and the completion and acceptance dates.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Sections.Dtos;

/// <summary>A Section as a row of the progress (output value) table.</summary>
public class SectionTableFycDto : EntityDto<Guid>
{
    public string SectionNumber { get; set; }
    public string FullSectionNameShort { get; set; }
    public string ProjectNumber { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public string SectionStatus { get; set; }
    /// <summary>
    /// The amounts are nullable, so a figure that was never given stays null rather than zero.
    /// </summary>
    public decimal? SectionSumAmountAlreadyCurrent { get; set; }
    public decimal? SectionSumAmountAlready { get; set; }
    public decimal? SectionSumAmountMonth { get; set; }
    public string SectionProgress { get; set; }
    /// <summary>当前完成情况.</summary>
    public string CurrentCompletionSituation { get; set; }
    public int? WhiteListTotalNumber { get; set; }
    public DateTime? DateSectionComplete { get; set; }
    public DateTime? DateSectionAcceptance { get; set; }
}
