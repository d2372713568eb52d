using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionNewContacters.Dtos;

/// <summary>A SectionNewContacter as the services return it.</summary>
public class SectionNewContacterDto : EntityDto<Guid>
{
    public string CascadeId { get; set; }
    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>On import: the section number to match.</summary>
    public string Remarks { get; set; }
}
