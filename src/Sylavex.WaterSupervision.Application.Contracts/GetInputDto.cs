using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision;

/// <summary>The list input of every service: paging, sorting, a text filter and the JSON of the select options.</summary>
public class GetInputDto : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public string SelectTypes { get; set; }

    /// <summary>A second text filter (real-name attendance: personnel type, staff number or name).</summary>
    public string FilterText { get; set; }
    /// <summary>The management platform's id to list (real-name attendance).</summary>
    public Guid? Alias { get; set; }
    public bool GenderFilter { get; set; }
    public string Gender { get; set; }
    public bool TimeRangeFilter { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }

    // The project table of the older status-code model.
    /// <summary>Project status code; 施工中 when empty.</summary>
    public string Type { get; set; }
    /// <summary>The parent code of the districts to list.</summary>
    public string District { get; set; }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
}
