namespace Sylavex.WaterSupervision;

/// <summary>Business state of a project, compared by name with Project.ProjectStatusCode.</summary>
public enum EnumProjectBusinessState
{
    /// <summary>
    /// The member's name is the text matched, so renaming it changes which projects match.
    /// </summary>
    施工中
}
