/*
 * A monthly record is a Guid-keyed aggregate with a creation time and a CascadeId, tied to a
 * section by a nullable SectionID and by SectionNumber. Its figures carry the same names as the
 * monthly-progress fields on Section.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.SectionMonthlys;

/// <summary>标段月报: a section's monthly figures.</summary>
public class SectionMonthly : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public Guid? SectionID { get; set; }
    public string SectionNumber { get; set; }
    public string CascadeId { get; set; }
    /// <summary>
    /// Month is a full DateTime, and nothing here fixes its day or time of day.
    /// </summary>
    public DateTime Month { get; set; }
    public decimal? SectionSumAmountAlreadyCurrent { get; set; }
    public decimal? SectionSumAmountAlready { get; set; }
    public decimal? SectionSumAmountMonth { get; set; }
    public int? WhiteListTotalNumber { get; set; }
    public string SectionProgress { get; set; }
    public string CurrentCompletionSituation { get; set; }
    public DateTime CreationTime { get; set; }
}
