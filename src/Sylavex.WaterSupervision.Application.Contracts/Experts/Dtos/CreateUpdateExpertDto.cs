/*
 * Create and update input of an expert: number, contacter name, mobile and type, field, short
 * company name and cascade id.
 */
namespace Sylavex.WaterSupervision.Experts.Dtos;

public class CreateUpdateExpertDto
{
    public string ExpertNumber { get; set; }
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
    public string ContacterType { get; set; }
    public string Field { get; set; }
    public string CompanyNameShort { get; set; }
    public string CascadeId { get; set; }
}
