using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionNewContacters.Dtos;

/// <summary>A SectionNewContacter in a select list.</summary>
public class SectionNewContacterSelectDto : EntityDto<Guid>
{
    public string Number { get; set; }
    public string FullSectionNameShort { get; set; }
}
