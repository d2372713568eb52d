using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Companys.Dtos;

/// <summary>A Company as the services return it.</summary>
public class CompanyDto : EntityDto<Guid>
{
    public string CascadeId { get; set; }
    public string CompanyNumber { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameShort { get; set; }
}
