namespace Sylavex.WaterSupervision.Sections;

/// <summary>Asks the user-org centre to find or create the organisation of a section under its project's.</summary>
public class AddSectionUserOrgEto
{
    public string SectionNumber { get; set; }
    /// <summary>
    /// Names the parent project, whose organisation the section's is placed under.
    /// </summary>
    public string ProjectNumber { get; set; }
    public string FullSectionNameShortProjectNameShort { get; set; }
}
