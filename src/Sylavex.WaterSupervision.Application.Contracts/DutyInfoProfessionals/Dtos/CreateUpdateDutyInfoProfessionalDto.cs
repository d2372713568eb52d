/*
 * Create and update input of a professional duty record: the contacter by nullable id and name,
 * and the professional level.
 */
namespace Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;

public class CreateUpdateDutyInfoProfessionalDto
{
    public string DutyInfoProfessionalNumber { get; set; }
    public Guid? ContacterId { get; set; }
    public string ContacterName { get; set; }
    public string ProfessionalLevel { get; set; }
    public string CascadeId { get; set; }
}
