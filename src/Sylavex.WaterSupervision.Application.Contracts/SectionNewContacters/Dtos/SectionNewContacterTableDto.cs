/*
 * A table row for a SectionNewContacter, leaving out the CascadeId and Remarks that the full DTO
 * carries.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionNewContacters.Dtos;

/// <summary>A SectionNewContacter as a table row.</summary>
public class SectionNewContacterTableDto : EntityDto<Guid>
{
    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
}
