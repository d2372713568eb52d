/*
 * Create and update input of a duty record that links one contacter to a supervision, a section
 * and a hazard; each link is a nullable id beside copied numbers, names and levels for display,
 * and FlagPenalty is false when omitted.
 */
namespace Sylavex.WaterSupervision.DutyInfoRecords.Dtos;

public class CreateUpdateDutyInfoRecordDto
{
    public string DutyInfoRecordNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public Guid? SupervisionID { get; set; }
    public string SupervisionNumber { get; set; }
    public DateTime? SupervisionDate { get; set; }
    public string SupervisionLevel { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public Guid? HazardId { get; set; }
    public string HazardNumber { get; set; }
    public string HazardName { get; set; }
    public string HazardType { get; set; }
    public string HazardLevel { get; set; }
    public bool FlagPenalty { get; set; }
    public string CascadeId { get; set; }
}
