/*
 * One section's monthly figures: cumulative and monthly amounts as nullable decimals, a nullable
 * white-list total, and progress text, keyed by section and Month.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionMonthlys.Dtos;

public class SectionMonthlyDto : EntityDto<Guid>
{
    public Guid? SectionID { get; set; }
    public string SectionNumber { get; set; }
    public string CascadeId { get; set; }
    /// <summary>
    /// This is a full DateTime, not a year-month pair.
    /// </summary>
    public DateTime Month { get; set; }
    public decimal? SectionSumAmountAlreadyCurrent { get; set; }
    public decimal? SectionSumAmountAlready { get; set; }
    public decimal? SectionSumAmountMonth { get; set; }
    public int? WhiteListTotalNumber { get; set; }
    public string SectionProgress { get; set; }
    public string CurrentCompletionSituation { get; set; }
}
