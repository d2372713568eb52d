/*
 * Lists real-name attendance records in two shapes: a sorted, paged list of entity DTOs, and a
 * per-section summary table. Both start from the repository query, narrowed first by cascade IDs
 * and then by the free-text filter, so both views see the same record set. The table view fetches
 * every section and builds one row per section from module counts computed against that shared
 * query at the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Sylavex.WaterSupervision.Sections.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;

namespace Sylavex.WaterSupervision.RealNameAttendances
{
    [Authorize("WaterSupervision.RealNameAttendance")]
    public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto,
        CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>, IRealNameAttendanceAppService
    {
        public override async Task<PagedResultDto<RealNameAttendanceDto>> GetListAsync(GetInputDto input)
        {
            // The query stays deferred until Count and ToList run, so the filters and ordering
            // below are translated together.
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            query = await _commonAppService.FilterByCascadeIds(query,flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);

            // Sorting is a Dynamic LINQ string, and when it is blank it defaults to the highest
            // project ID first so that paging has a fixed order.
            if(input.Sorting.IsNullOrWhiteSpace()) input.Sorting="PrjId DESC";
            query = query.OrderBy(input.Sorting);

            // The total is counted before Skip and Take, so it covers every filtered record and
            // not just the current page.
            var totalCount = query.Count();
            var entities = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            var entityDtos = ObjectMapper.Map<List<RealNameAttendance>, List<RealNameAttendanceDto>>(entities);
            return new PagedResultDto<RealNameAttendanceDto>(totalCount, entityDtos);
        }

        public async Task<PagedResultDto<RealNameAttendanceTableDto>> GetTableListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            // The large MaxResultCount is meant to pull every section in one call, because each
            // section becomes one table row.
            var sectionList = await _sectionService.GetListAsync(new GetSectionInput
            {
                MaxResultCount = 999999
            }).ConfigureAwait(false);
            var selectList = GetSelectList();
            var entityDtos = new List<RealNameAttendanceTableDto>();

            foreach (var section in sectionList.Items)
            {
                // Each section reuses the same filtered query, and DateTime.Now serves as its
                // reference time.
                var moduleResult = CalculateModules(query, section, DateTime.Now);
                var dto = new RealNameAttendanceTableDto
                {
                    Id = Guid.Parse(section.Id),
                    Name = section.Name,
                    ProvinceIsCount = moduleResult.ProvinceIsCount,
                    CityIsCount = moduleResult.CityIsCount,
                    CountyIsCount = moduleResult.CountyIsCount,
                    TownIsCount = moduleResult.TownIsCount,
                    VillageIsCount = moduleResult.VillageIsCount,
                    ProvinceCount = moduleResult.ProvinceCount,
                    CityCount = moduleResult.CityCount,
                    CountyCount = moduleResult.CountyCount,
                    TownCount = moduleResult.TownCount,
                    VillageCount = moduleResult.VillageCount,
                    AllCount = moduleResult.AllCount,
                    RealNameFlagCount = moduleResult.RealNameFlagCount,
                    RiverType = selectList.RiverType[section.RiverType],
                    UnComCount = moduleResult.AllCount - moduleResult.ComCount,
                    ComCount = moduleResult.AllCount - moduleResult.UnComCount,
                    Title = ""
                };
                // 将字符串日期转换为 DateTime（已知格式 yyyy-MM-dd）。
                if (DateTime.TryParseExact(section.Date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var parsedDate))
                {
                    // DayOfWeek counts from Sunday as 0, so a Wednesday steps back 3 days to the
                    // Sunday of its week, and the end date is the Saturday six days later.
                    var startDate = parsedDate.AddDays(-(int)parsedDate.DayOfWeek).Date;
                    var endDate = startDate.AddDays(6);
                    dto.Title= $"{startDate:yyyy-MM-dd} 至 {endDate:yyyy-MM-dd}";
                }
                else
                {
                    // 解析失败时保持原值，让调用方知道数据格式有问题
                    dto.Date = section.Date;
                }
                entityDtos.Add(dto);
            }
            // The total is the section count, which matches one row per section rather than the
            // number of attendance records.
            return new PagedResultDto<RealNameAttendanceTableDto>(sectionList.TotalCount, entityDtos);
        }
    }
}
