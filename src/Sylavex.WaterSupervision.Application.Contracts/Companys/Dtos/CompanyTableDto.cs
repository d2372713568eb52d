using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Companys.Dtos;

/// <summary>A Company as a table row.</summary>
public class CompanyTableDto : EntityDto<Guid>
{
    public string CompanyNumber { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameShort { get; set; }
}
