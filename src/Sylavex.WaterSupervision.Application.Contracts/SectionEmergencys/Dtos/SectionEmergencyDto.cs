/*
 * The returned shape of a section emergency record: the input's fields plus the Id from EntityDto.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.SectionEmergencys.Dtos;

public class SectionEmergencyDto : EntityDto<Guid>
{
    public string SectionEmergencyNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
}
