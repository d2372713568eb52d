/*
 * Adds to the real-name attendance service some calls to the external attendance platform, plus a
 * table query that rates each project's monthly attendance. Most platform calls read a token from
 * _isjCookieCache, send a GET or POST, and return the data or rows part of the JSON through
 * helpers defined elsewhere in this class. GetNewIsjProjectUserNum and GetNewIsjSectionAttendances
 * instead post through PostRequestRealNameAsync. GetListTableAsync takes the section table from
 * _sectionAppService and maps it to attendance rows. It then either filters those rows by project
 * id or counts each person's days from the local repository to fill the manager and supervisor
 * names, sums, flags and warnings. GetItemsBySelectOptions only forwards to GetListTableAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.RealNameAttendances;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using System.Text.Json;
using System.Collections.Generic;
using Sylavex.WaterSupervision.Sections;
using System.Net.Http;
using Sylavex.WaterSupervision.Sections.Dtos;

namespace Sylavex.WaterSupervision.RealNameAttendances
{
    public partial class RealNameAttendanceAppService :
        CrudAppService<
            RealNameAttendance,
            RealNameAttendanceDto,
            Guid,
            GetInputDto,
            CreateUpdateRealNameAttendanceDto,
            CreateUpdateRealNameAttendanceDto>,
        IRealNameAttendanceAppService
    {
        public async Task<string> GetNewIsjEngInformByEngId(string engId = "8be57197-1987-11eb-a51f-fa163eeb10a3") {
            // The token comes from the cache entry with key "IsjCookieDto"; the code reads
            // cookie.Token without a null check, so the entry must already be cached.
            var cookie = await _isjCookieCache.GetAsync("IsjCookieDto");
            string baseUrl = "https://construct.zjj.sz.gov.cn/smzhfzz/api/ztcp/smz/eng/{0}?sign=YOUR_SIGN";
            // engId is put into the path segment, and the result is whatever GetDataFromStr pulls
            // out of the JSON response.
            string url = string.Format(baseUrl, engId);
            var json = await GetRequestAsync(url, cookie.Token);
            return GetDataFromStr(json);
        }

        public async Task<string> GetNewIsjEngZoneByEngId(string engId = "8be57197-1987-11eb-a51f-fa163eeb10a3") {
            var cookie = await _isjCookieCache.GetAsync("IsjCookieDto");
            string url = "https://construct.zjj.sz.gov.cn/smzhfzz/api/ztcp/smz/eng/zone/page/list?sign=YOUR_SIGN";
            // The engineering id is sent as the JSON body's engId property, and GetRowsFromStr
            // extracts the returned rows.
            var param = new { engId = engId };
            string json = await PostRequestAsync(url, param, cookie.Token);
            return GetRowsFromStr(json);
        }


        public async Task<string> GetNewIsjAttendance(string prjId, int month = 1, int year = 2025) {
            var cookie = await _isjCookieCache.GetAsync("IsjCookieDto");

            string url = "https://construct.zjj.sz.gov.cn/smzhfzz/api/ztcp/smz/work/attendance/list?sign=YOUR_SIGN";
            // The window covers the whole calendar month; for example, month 2 of 2025 gives
            // 2025-02-01 to 2025-02-28. A month outside 1 to 12 makes the DateTime constructor
            // throw.
            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);
            var startTime = firstDayOfMonth.ToString("yyyy-MM-dd");
            var endTime = lastDayOfMonth.ToString("yyyy-MM-dd");
            // Only page 1 is requested, with page size 100. prjId is sent as engId.
            var param = new {
                deptTypeCode = new string[] {
                    "jlUnitList-1",
                    "sgUnitList-1"
                },
                page = 1,
                pageSize = 100,
                selectDateFrom = startTime,
                selectDateTo = endTime,
                engId = prjId
            };
            string json = await PostRequestAsync(url, param, cookie.Token);
            return GetRowsFromStr(json);
        }

        public async Task<string> GetNewIsjProjectUserNum(string prjId) {
            string baseUrl = "https://construct.zjj.sz.gov.cn/smzhfzz/api/ztcp/smz/eng/overview/getEngOverviewData/{0}?sign=YOUR_SIGN";
            string url = string.Format(baseUrl, prjId);
            // No cached token is read here; the overview URL is posted with an empty body.
            return await PostRequestRealNameAsync(url, "");
        }

        public async Task<string> GetNewIsjSectionAttendances(string prjId) {
            string baseUrl = "https://construct.zjj.sz.gov.cn/smzhfzz/api/ztcp/smz/eng/overview/getEngOverviewData/{0}?sign=YOUR_SIGN";
            string url = string.Format(baseUrl, prjId);
            // Builds the same URL and request as GetNewIsjProjectUserNum.
            return await PostRequestRealNameAsync(url, "");
        }

        public async Task<PagedResultDto<RealNameAttendanceTableDto>> GetListTableAsync(GetInputDto input)
        {
            // This query is not run here; it is filtered per project and month inside the loop
            // below.
            var query = await _repository.GetQueryableAsync();

            var result = await _sectionAppService.GetListTableAsync(input);
            SelectTypesDto selectTypesDto = new();
            int curDay = 0;
            // SelectTypes is JSON. curDay stays 0, meaning no day cutoff, unless the parsed Day is
            // above 0.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
                if (selectTypesDto != null && selectTypesDto.Day > 0)
                {
                    curDay = selectTypesDto.Day;
                }
            }
            var totalCount = result.TotalCount;
            var items = result.Items.ToList();
            var itemDtos = ObjectMapper.Map<List<SectionTableDto>, List<RealNameAttendanceTableDto>>(items);

            // Without the attendance flag, rows are only filtered by project id. The year and
            // month are packed as year*100+month, so year 2025 month 3 gives 202503. Months at or
            // after 202412 need an IsjPrjId, and earlier months need a non-blank PrjId.
            if (!selectTypesDto.FlagAttendance)
            {
                if (selectTypesDto.Year * 100 + selectTypesDto.Month >= 202412)
                    itemDtos = itemDtos.Where(x => x.IsjPrjId != null).ToList();
                else
                    itemDtos = itemDtos.Where(x => !string.IsNullOrWhiteSpace(x.PrjId)).ToList();
            }
            else
            {
                var year = selectTypesDto.Year;
                var month = selectTypesDto.Month;
                foreach (var rnap in itemDtos)
                {
                    rnap.Year = year;
                    rnap.Month = month;
                    // Months before 202412 replace this IsjPrjId filter with a PrjId filter.
                    var ralist = query.Where(x => x.IsjPrjId == rnap.IsjPrjId && x.PassDate.Year == year && x.PassDate.Month == month);
                    if (selectTypesDto.Year * 100 + selectTypesDto.Month < 202412)
                        ralist = query.Where(x => x.PrjId == rnap.PrjId && x.PassDate.Year == year && x.PassDate.Month == month);
                    // Each group holds one user's records for the month, so it is never empty, and
                    // list[0] below is that user's earliest record.
                    var groups = ralist.GroupBy(x => x.UserId);
                    foreach (var group in groups)
                    {
                        int count = 0;
                        var list = group.OrderBy(x => x.PassDate).ToList();
                        var dt = DateTime.Now;
                        // A flagged record is counted only when its PassDate differs from the last
                        // flagged PassDate, and with a cutoff, only up to that day. For example,
                        // flagged records at the same moment on day 3 plus one on day 5, with
                        // curDay 4, give count 1. dt still moves to the day-5 record even though
                        // it is not counted.
                        foreach (var r in list)
                        {
                            if (r.FlagAttendance && dt!=r.PassDate)
                            {
                                dt = r.PassDate;
                                //判断是否当前日期是指定的，否则用数据库中的日期
                                if (curDay == 0|| dt.Day <= curDay) {
                                    count++;
                                }
                            }
                        }
                        var item = list[0];
                        // The earliest record's WorkClassName decides the role. Rows matching
                        // neither role string are ignored.
                        if (item.WorkClassName == "项目经理")
                        {
                            if(string.IsNullOrEmpty(rnap.ManagerUserName))
                            {
                                rnap.ManagerUserName = item.UserName;
                                rnap.ManagerAttendanceSum = count.ToString();
                                if (count >= 24)
                                    rnap.FlagManagerAttendance = true;
                                else
                                    rnap.FlagManagerAttendance = false;
                                rnap.WarnManager = WarnAttendance(list, curDay);
                            }
                            else
                            {
                                // Further managers are joined with commas in the same order as
                                // their sums. The flag stays true only while every manager reaches
                                // 24, and warnings are merged through GetWarnColor.
                                rnap.ManagerUserName += "," + item.UserName;
                                rnap.ManagerAttendanceSum += "," + count.ToString();
                                if (count >= 24)
                                    rnap.FlagManagerAttendance = rnap.FlagManagerAttendance;
                                else
                                    rnap.FlagManagerAttendance = false;
                                var warncolor = WarnAttendance(list, curDay);
                                if (string.IsNullOrEmpty(rnap.WarnManager))
                                    rnap.WarnManager = warncolor;
                                else
                                    rnap.WarnManager = GetWarnColor(rnap.WarnManager, warncolor);
                            }
                            
                        }
                        else if (item.WorkClassName == "项目总监")
                        {
                            if (string.IsNullOrEmpty(rnap.SupervisionUserName))
                            {
                                rnap.SupervisionUserName = item.UserName;
                                rnap.SupervisionAttendanceSum = count.ToString();
                                // The supervisor's flag and warning use the sum from
                                // GetAttendanceById, not the local count. When that sum is larger,
                                // it is shown in parentheses after the count, for example
                                // "15(20)".
                                var sum = await GetAttendanceById(item.UserId, month, year, curDay);
                                if (sum>count)
                                {
                                    rnap.SupervisionAttendanceSum += "(" + sum.ToString() + ")";
                                } 
                                if (sum >= 18)
                                    rnap.FlagSupervisionAttendance = true;
                                else
                                    rnap.FlagSupervisionAttendance = false;
                                rnap.WarnSupervision = SupervisorWarnAttendance(sum, curDay);
                            }
                            else
                            {
                                rnap.SupervisionUserName += "," + item.UserName;
                                rnap.SupervisionAttendanceSum += "," + count.ToString();
                                var sum = await GetAttendanceById(item.UserId, month, year, curDay);
                                if (sum > count)
                                {
                                    rnap.SupervisionAttendanceSum += "(" + sum.ToString() + ")";
                                }
                                // As with managers, one supervisor below 18 turns the shared flag
                                // false.
                                if (sum >= 18)
                                    rnap.FlagSupervisionAttendance = rnap.FlagSupervisionAttendance;
                                else
                                    rnap.FlagSupervisionAttendance = false;
                                var warncolor= SupervisorWarnAttendance(sum, curDay);
                                if (string.IsNullOrEmpty(rnap.WarnSupervision))
                                    rnap.WarnSupervision = warncolor;
                                else
                                    rnap.WarnSupervision = GetWarnColor(rnap.WarnSupervision,warncolor);
                            }
                        }
                    }
                    // The project passes only when both role flags are true.
                    rnap.FlagAttendance = rnap.FlagManagerAttendance && rnap.FlagSupervisionAttendance;
                    // If either role found no matching records, its warning is empty and the
                    // project gets the fixed warning string; otherwise the two warnings are
                    // merged.
                    if (string.IsNullOrWhiteSpace(rnap.WarnManager) || string.IsNullOrWhiteSpace(rnap.WarnSupervision))
                        rnap.WarnProject = "红色";
                    else
                        rnap.WarnProject = GetWarnColor(rnap.WarnManager, rnap.WarnSupervision);


                }
            }
            


            // 隐藏OwnerCompanyInformation中第一个/及后面的字符
            foreach (var dto in itemDtos)
            {
                if (!string.IsNullOrEmpty(dto.OwnerCompanyInformation))
                {
                    // Keeps the text before the first slash, so "A/B/C" becomes "A". A value with
                    // no slash is left unchanged.
                    dto.OwnerCompanyInformation = dto.OwnerCompanyInformation.Split('/')[0];
                }
            }

            // totalCount is the section service's total, taken before the filtering above, so it
            // can differ from the number of returned items.
            return new PagedResultDto<RealNameAttendanceTableDto>(
                totalCount,
                itemDtos
            );
        }

        public async Task<PagedResultDto<RealNameAttendanceTableDto>> GetItemsBySelectOptions(GetInputDto input)
        {
            // Forwards the same input unchanged.
            return await GetListTableAsync(input);
        }

    }
}
