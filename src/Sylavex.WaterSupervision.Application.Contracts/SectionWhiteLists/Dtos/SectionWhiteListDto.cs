using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionWhiteLists.Dtos;

/// <summary>A SectionWhiteList as the services return it.</summary>
public class SectionWhiteListDto : EntityDto<Guid>
{
    public string CascadeId { get; set; }
    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>On import: the section number to match.</summary>
    public string Remarks { get; set; }
}
