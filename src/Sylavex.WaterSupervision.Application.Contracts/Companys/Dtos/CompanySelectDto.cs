using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Companys.Dtos;

/// <summary>A Company in a select list.</summary>
public class CompanySelectDto : EntityDto<Guid>
{
    public string CompanyNumber { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameShort { get; set; }
}
