using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionWhiteLists.Dtos;

/// <summary>A SectionWhiteList in a select list.</summary>
public class SectionWhiteListSelectDto : EntityDto<Guid>
{
    public string Number { get; set; }
    public string FullSectionNameShort { get; set; }
}
