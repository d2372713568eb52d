namespace Sylavex.WaterSupervision.Sections;

/// <summary>A section got its cascade id: the rows that belong to the section take it over.</summary>
public class ChangeSectionCascadedIdEto
{
    public Guid SectionId { get; set; }
    /// <summary>
    /// The new value that the section's rows copy into their own CascadeId.
    /// </summary>
    public string CascadeId { get; set; }
}
