using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision;

/// <summary>The list input of every service: paging, sorting, a text filter and the JSON of the select options.</summary>
public class GetInputDto : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public string SelectTypes { get; set; }
}
