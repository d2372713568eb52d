/*
 * Create and update input of a hazard found in a supervision: the supervision and section come as
 * nullable ids plus copied display fields, followed by the hazard's number, name, type, level,
 * notice type, close and penalty flags (false when omitted) and duty count.
 */
namespace Sylavex.WaterSupervision.Hazards.Dtos;

public class CreateUpdateHazardDto
{
    public Guid? SupervisionID { get; set; }
    public string SupervisionNumber { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionLevel { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string ManagementCompany { get; set; }
    public string HazardNumber { get; set; }
    public string HazardName { get; set; }
    public string HazardType { get; set; }
    public string HazardLevel { get; set; }
    public string RectificationNoticeType { get; set; }
    public bool FlagClose { get; set; }
    public bool FlagPenalty { get; set; }
    public int DutySum { get; set; }
}
