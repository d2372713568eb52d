/*
 * Create and update input of an occupational duty record: the contacter by id and name, the
 * occupation, its type and certificate state.
 */
namespace Sylavex.WaterSupervision.DutyInfoOccupationals.Dtos;

public class CreateUpdateDutyInfoOccupationalDto
{
    public string DutyInfoOccupationalNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string Occupational { get; set; }
    public string OccupationalType { get; set; }
    public string CertState { get; set; }
    public string CascadeId { get; set; }
}
