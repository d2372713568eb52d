using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Projects.Dtos;

/// <summary>A Project in a select list.</summary>
public class ProjectSelectDto : EntityDto<Guid>
{
    public string ProjectNumber { get; set; }
    public string ProjectName { get; set; }
    public string ProjectNameShort { get; set; }
}
