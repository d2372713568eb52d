namespace Sylavex.WaterSupervision.Projects;

/// <summary>Asks the user-org centre to find or create the organisation of a project.</summary>
public class AddProjectUserOrgEto
{
    public string ProjectNumber { get; set; }
    public string ProjectNameShort { get; set; }
    /// <summary>
    /// Same meaning as on Project: "市" for a city project, otherwise the district name.
    /// </summary>
    public string WaterManagementInformationShort { get; set; }
    public string OwnerCompanyInformation { get; set; }
}
