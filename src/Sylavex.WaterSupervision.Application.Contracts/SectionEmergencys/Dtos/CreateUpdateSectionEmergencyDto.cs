/*
 * Create or update input for a section emergency record; its section id may be null.
 */
namespace Sylavex.WaterSupervision.SectionEmergencys.Dtos;

public class CreateUpdateSectionEmergencyDto
{
    public string SectionEmergencyNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
}
