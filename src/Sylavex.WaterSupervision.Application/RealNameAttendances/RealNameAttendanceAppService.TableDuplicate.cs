/*
 * Builds a paged attendance table by fetching the paged section list from the section service and
 * mapping each section to a table row. When the JSON filter asks for attendance, each row is
 * filled with its project managers' and chief supervisors' attendance counts, full-attendance
 * flags and warning colours. Attendance records come from the repository queryable, grouped per
 * user for the requested year and month. Supervisor totals also use GetAttendanceById, and
 * warnings come from WarnAttendance, SupervisorWarnAttendance and GetWarnColor. The returned total
 * count is always the section service's total.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Sections.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RealNameAttendances
{
    /// <summary>
    /// 考勤记录
    /// </summary>
    [Authorize("WaterSupervision.RealNameAttendance")]
    public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>,
    IRealNameAttendanceAppService
    {
        /// <summary>
        /// The same input drives both the section paging and the attendance filter, so rows and
        /// paging follow the section list.
        /// </summary>
        public async Task<PagedResultDto<RealNameAttendanceTableDto>> GetListTableAsync(GetInputDto input)
        {
            var queryable = await _repository.GetQueryableAsync();

            // 获取标段信息
            var sections = await _sectionAppService.GetListTableAsync(input);

            // A blank SelectTypes leaves a default filter, so the result depends on that DTO's
            // default values.
            var filter = new SelectTypesDto();
            // day stays 0 unless the filter gives a positive Day; it is passed to the warning and
            // GetAttendanceById helpers.
            var day = 0;
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                // SelectTypes is a JSON string carrying the flag, year, month and day cut-off.
                filter = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
                if (filter != null & filter.Day > 0)
                    day = filter.Day;
            }

            // 总数（统计分页前的总数）
            var totalCount = sections.TotalCount;
            var sectionList = sections.Items.ToList();
            // Rows start as mapped section data; the attendance fields below are filled only in
            // the attendance branch.
            var rnalist = ObjectMapper.Map<List<SectionTableDto>, List<RealNameAttendanceTableDto>>(sectionList);

            if (filter.FlagAttendance)
            {
                var year = filter.Year;
                var month = filter.Month;

                // Each row runs its own query when its groups are enumerated, so the database is
                // hit once per section row.
                foreach (var rnap in rnalist)
                {
                    rnap.Year = year;
                    rnap.Month = month;
                    //考勤图谱数据获取
                    //遍历项目表人员
                    var q = from x in queryable
                            where x.IsjPrjId == rnap.IsjPrjId
                            where x.PassDate.Year == year
                            where x.PassDate.Month == month
                            select x;
                    // year*100+month turns the period into one sortable key; for example month 5
                    // of a year gives year*100+5. Keys below 202412 match records by PrjId, later
                    // keys by IsjPrjId.
                    if (year * 100 + month < 202412)
                    {
                        q = from x in queryable
                            where x.PrjId == rnap.PrjId
                            where x.PassDate.Year == year
                            where x.PassDate.Month == month
                            select x;
                    }

                    var managerAttendanceList = q.GroupBy(x => x.UserId);
                    foreach (var m in managerAttendanceList)
                    {
                        // Sorting by PassDate puts equal timestamps next to each other, which the
                        // counting loop below relies on.
                        var attendanceList = m.OrderBy(x => x.PassDate).ToList();
                        // 计算工作时长
                        var overSum = 0;
                        // pbDate holds the last counted PassDate. It starts at the current time so
                        // that the first record normally counts.
                        var pbDate = DateTime.Now;
                        foreach (var attendance in attendanceList)
                        {
                            if (attendance.FlagAttendance)
                            {
                                // Only a change of the whole PassDate value counts. Repeats of the
                                // same value are skipped, so two identical records give 1.
                                if (pbDate != attendance.PassDate)
                                {
                                    pbDate = attendance.PassDate;
                                    // Uses filter.Day directly. With Day 10, a record on the 12th
                                    // is ignored, while Day 0 counts the whole month.
                                    if (filter.Day == 0 || pbDate.Day <= filter.Day)
                                        overSum += 1;
                                }
                            }
                        }
                        // GroupBy never yields an empty group, so index 0 exists. The role and
                        // name are taken from this earliest record.
                        var userInfo = attendanceList[0];
                        if (userInfo.WorkClassName == "项目经理")
                        {
                            if (string.IsNullOrEmpty(rnap.ManagerUserName))
                            {
                                rnap.ManagerUserName = userInfo.UserName;
                                // A count of at least 24 marks full attendance for the first
                                // manager found.
                                rnap.ManagerAttendanceSum = overSum.ToString();

                                if (overSum >= 24)
                                    rnap.FlagManagerAttendance = true;
                                else
                                    rnap.FlagManagerAttendance = false;
                                rnap.WarnManager = WarnAttendance(attendanceList, day);
                            }
                            else
                            {
                                // Further managers are appended comma-separated. For example,
                                // managers with 26 and 20 give "26,20" and the flag false: a later
                                // manager can clear the flag but never set it.
                                rnap.ManagerUserName += $",{userInfo.UserName}";
                                rnap.ManagerAttendanceSum += $",{overSum.ToString()}";

                                if (overSum >= 24)
                                    rnap.FlagManagerAttendance = rnap.FlagManagerAttendance;
                                else
                                    rnap.FlagManagerAttendance = false;
                                // Warnings of several managers are merged pairwise through
                                // GetWarnColor.
                                var warn = WarnAttendance(attendanceList, day);
                                if (string.IsNullOrEmpty(rnap.WarnManager))
                                    rnap.WarnManager = warn;
                                else
                                    rnap.WarnManager = GetWarnColor(rnap.WarnManager, warn);
                            }
                        }
                        if (userInfo.WorkClassName == "项目总监")
                        {
                            // 检查总监（取第1个）
                            if (string.IsNullOrEmpty(rnap.SupervisionUserName))
                            {
                                rnap.SupervisionUserName = userInfo.UserName;
                                rnap.SupervisionAttendanceSum = overSum.ToString();

                                // cqSum, not overSum, decides the flag and warning for
                                // supervisors.
                                var cqSum = await GetAttendanceById(userInfo.UserId, month, year, day);
                                // When the helper total is higher, it is shown in brackets. For
                                // example, 15 counted records and 20 from the helper give
                                // "15(20)".
                                if (cqSum > overSum)
                                {
                                    rnap.SupervisionAttendanceSum +=
                                        $"({cqSum.ToString()})";
                                }
                                // 总监满勤标准小于考勤时，标记为满勤（18为总监考勤标准）
                                if (cqSum >= 18)
                                    rnap.FlagSupervisionAttendance = true;
                                else
                                    rnap.FlagSupervisionAttendance = false;
                                rnap.WarnSupervision = SupervisorWarnAttendance(cqSum, day);
                            }
                            else
                            {
                                rnap.SupervisionUserName +=
                                    $",{userInfo.UserName}";
                                // As with managers, extra supervisors are comma-appended, and the
                                // flag stays true only if every supervisor reaches 18.
                                rnap.SupervisionAttendanceSum += $",{overSum.ToString()}";

                                var cqSum = await GetAttendanceById(userInfo.UserId, month, year, day);
                                if (cqSum > overSum)
                                {
                                    rnap.SupervisionAttendanceSum +=
                                        $"({cqSum.ToString()})";
                                }

                                // 总监满勤标准小于考勤时，标记为满勤（18为总监考勤标准）
                                if (cqSum >= 18)
                                    rnap.FlagSupervisionAttendance = rnap.FlagSupervisionAttendance;
                                else
                                    rnap.FlagSupervisionAttendance = false;
                                var cqWarn = SupervisorWarnAttendance(cqSum, day);
                                if (string.IsNullOrEmpty(rnap.WarnSupervision))
                                    rnap.WarnSupervision = cqWarn;
                                else
                                    rnap.WarnSupervision = GetWarnColor(rnap.WarnSupervision, cqWarn);
                            }
                        }
                    }
                    // 最终计算出现场预警
                    if (string.IsNullOrWhiteSpace(rnap.WarnManager) || string.IsNullOrWhiteSpace(rnap.WarnSupervision))
                        rnap.WarnProject = "红色";
                    else
                        rnap.WarnProject = GetWarnColor(rnap.WarnManager, rnap.WarnSupervision);
                }
            }
            else
            {
                // Without attendance data, rows are only filtered to those holding the key the
                // period uses. This uses the same 202412 split as above.
                if (filter.Year * 100 + filter.Month >= 202412)
                    rnalist = rnalist.Where(x => x.IsjPrjId != null).ToList();
                else
                    rnalist = rnalist.Where(x => !string.IsNullOrWhiteSpace(x.PrjId)).ToList();
            }

            foreach (var rnap in rnalist)
            {
                // Keeps only the text before the first "/"; a value without "/" is unchanged.
                if (!string.IsNullOrEmpty(rnap.OwnerCompanyInformation))
                    rnap.OwnerCompanyInformation = rnap.OwnerCompanyInformation.Split("/")[0];
            }
            // totalCount is the section total and is not recounted after the filtering above.
            var result = new PagedResultDto<RealNameAttendanceTableDto>(
                totalCount,
                rnalist
                );
            return result;
        }
    }
}
