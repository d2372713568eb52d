using Sylavex.WaterSupervision.commons;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.SectionWhiteLists;

/// <summary>A white-list entry of a section.</summary>
public class SectionWhiteList : AggregateRoot<Guid>, IHasCreationTime, ICascadedId
{
    public DateTime CreationTime { get; set; }
    public string CascadeId { get; set; }

    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>On import: the section number to match.</summary>
    public string Remarks { get; set; }
}
