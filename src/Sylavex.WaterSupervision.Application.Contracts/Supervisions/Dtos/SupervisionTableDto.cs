/*
 * An inspection as a table row: its number, topic, section id and short name, optional date, type
 * and level.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Supervisions.Dtos;

public class SupervisionTableDto : EntityDto<Guid>
{
    public string SupervisionNumber { get; set; }
    public string SupervisionTopic { get; set; }
    public Guid SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionType { get; set; }
    public string SupervisionLevel { get; set; }
}
