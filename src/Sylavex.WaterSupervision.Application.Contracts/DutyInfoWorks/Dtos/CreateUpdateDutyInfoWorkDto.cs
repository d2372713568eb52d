/*
 * Create and update input of a work duty record: contacter id, name and cascade id.
 */
namespace Sylavex.WaterSupervision.DutyInfoWorks.Dtos;

public class CreateUpdateDutyInfoWorkDto
{
    public string DutyInfoWorkNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string CascadeId { get; set; }
}
