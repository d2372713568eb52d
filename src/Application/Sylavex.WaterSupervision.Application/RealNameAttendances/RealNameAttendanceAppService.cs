using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RealNameAttendances;

[Authorize("WaterSupervision.RealNameAttendance")]
public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>,
    IRealNameAttendanceAppService
{
    public RealNameAttendanceAppService(IRepository<RealNameAttendance, Guid> repository)
        : base(repository)
    {
    }

    public async Task<PagedResultDto<RealNameAttendanceDto>> GetPaginatedListAsync(GetInputDto input)
    {
        // 使用IQueryable
        IQueryable<RealNameAttendance> queryable = await Repository.GetQueryableAsync();

        // 别名处理
        if (input.Alias != null && input.Alias != Guid.Empty)
        {
            queryable = queryable.Where(r => r.ManagementPlatformId == input.Alias);
        }

        // 一般项查询
        if (input.FilterText != null && input.FilterText.Length > 0)
        {
            queryable = queryable.Where(r => r.PersonnelType.Contains(input.FilterText) || r.StaffNumber.Contains(input.FilterText) || r.Name.Contains(input.FilterText)
            );
        }

        if (input.Filter != null && input.Filter.Length > 0)
        {
            queryable = queryable.Where(r => r.PersonnelType == input.Filter);
        }

        // 性别筛选
        if (input.GenderFilter)
        {
            queryable = queryable.Where(r => r.Gender == input.Gender);
        }

        if (input.TimeRangeFilter)
        {
            queryable = queryable.Where(r =>
                r.CreationTime >= input.BeginTime &&
                r.CreationTime <= input.EndTime
            );
        }

        // 数量
        var count = await AsyncExecuter.CountAsync(queryable);

        // 排序处理
        queryable = !string.IsNullOrEmpty(input.Sorting)
            ? queryable.OrderBy(input.Sorting)
            : queryable.OrderByDescending(x => x.MasterSlaveIndicator)
                .ThenBy(x => x.Gender)
                .ThenByDescending(x => x.CreationTime);

        // 查询处理
        queryable = queryable
            .PageBy(input.SkipCount, input.MaxResultCount).AsNoTracking();

        var items = await AsyncExecuter.ToListAsync(queryable);
        return new PagedResultDto<RealNameAttendanceDto>
        {
            TotalCount = count,
            Items = items.Select(Convert).ToList()
        };
    }

    protected RealNameAttendanceDto Convert(RealNameAttendance input)
    {
        var dto = ObjectMapper.Map<RealNameAttendance, RealNameAttendanceDto>(input);
        dto.ManagementPlatformId = input.ManagementPlatformId.ToString();
        dto.Gender ??= DateUtils.GetGenderFromRegex(dto.IdentityCardNumber);
        return dto;
    }
}
