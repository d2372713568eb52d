using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Sections.Dtos;

/// <summary>A Section in a select list.</summary>
public class SectionSelectDto : EntityDto<Guid>
{
    public string SectionNumber { get; set; }
    public string SectionName { get; set; }
    public string FullSectionNameShort { get; set; }
}
