/*
 * A table row for a SectionWhiteList, leaving out the CascadeId and Remarks that the full DTO
 * carries.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionWhiteLists.Dtos;

/// <summary>A SectionWhiteList as a table row.</summary>
public class SectionWhiteListTableDto : EntityDto<Guid>
{
    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
}
