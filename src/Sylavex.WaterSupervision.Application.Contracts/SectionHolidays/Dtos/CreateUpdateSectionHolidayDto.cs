/*
 * Create or update input for a section holiday record; its section id may be null.
 */
namespace Sylavex.WaterSupervision.SectionHolidays.Dtos;

public class CreateUpdateSectionHolidayDto
{
    public string SectionHolidayNumber { get; set; }
    public string SectionNumber { get; set; }
    public Guid? SectionID { get; set; }
    public string CascadeId { get; set; }
}
