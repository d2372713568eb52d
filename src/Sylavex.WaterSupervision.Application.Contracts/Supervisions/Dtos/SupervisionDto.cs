/*
 * An inspection as the services return it: its required section, date, topic and type strings, a
 * duty flag, hazard and reply counts, and remarks.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Supervisions.Dtos;

public class SupervisionDto : EntityDto<Guid>
{
    public Guid SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string SupervisionNumber { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionTopic { get; set; }
    public string SupervisionSubTopic { get; set; }
    public string SupervisionType { get; set; }
    public string SupervisionLevel { get; set; }
    public bool FlagDuty { get; set; }
    /// <summary>
    /// The three hazard counts are independent ints, and nothing here ties them together.
    /// </summary>
    public int HazardSum { get; set; }
    public int HazardImmediateReformSum { get; set; }
    public int HazardLimitReformSum { get; set; }
    public int ReplySum { get; set; }
    public string Remarks { get; set; }
}
