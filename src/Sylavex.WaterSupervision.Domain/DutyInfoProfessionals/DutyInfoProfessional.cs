/*
 * Stores one professional-title record as a Guid-keyed aggregate: a nullable contacter link with a
 * copied name, the title level as a string, the owning CascadeId and the creation time.
 */
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals;

/// <summary>职称履职信息: a person's professional title.</summary>
public class DutyInfoProfessional : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public string DutyInfoProfessionalNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string ProfessionalLevel { get; set; }
    public string CascadeId { get; set; }
    public DateTime CreationTime { get; set; }
}
