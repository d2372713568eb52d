/*
 * Generates monthly real-name attendance records for projects that lack them for either of two
 * fixed work classes. For each input project it stamps the year and month, loads that project's
 * stored records for the month, and for each work-class id missing from them fetches that class's
 * staff and their attendance. Only entries whose result is 正常 are kept. Entries from every project
 * go into one list, which a single PostList call saves at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RealNameAttendances;

// <summary>
// 实名制考勤服务
// </summary>
[Authorize("WaterSupervision.RealNameAttendance")]
public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>, IRealNameAttendanceAppService
{
    /// <summary>
    /// 根据条件生成考勤数据
    /// </summary>
    /// <param name="input"></param>
    /// <param name="month"></param>
    /// <param name="year"></param>
    /// <returns></returns>
    public async Task<bool> PostGenerate(List<RealNameAttendanceTableDto> input, int month, int year)
    {
        var query = await _repository.GetQueryableAsync();

        List<CreateUpdateRealNameAttendanceDto> datalist = new List<CreateUpdateRealNameAttendanceDto>(); ;


        // The DateTime constructor throws if month is outside 1–12 or the year is out of range.
        DateTime firstDayOfMonth = new DateTime(year, month, 1);
        DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);




        foreach (var item in input)
        {
            // These assignments change the caller's input objects as well.
            item.Year = year;
            item.Month = month;

            // Adding a day to lastDayOfMonth makes the range end just before the next month's
            // first day, so records with a time later on the last day still count.
            var list = query.Where(x => x.PrjId == item.PrjId && x.PassDate >= firstDayOfMonth && x.PassDate < lastDayOfMonth.AddDays(1)).ToList();



            // The check uses only records stored before this call, so a class that already has any
            // record this month is skipped entirely and a rerun does not duplicate it.
            if (!list.Any(x => x.WorkClassId == "4BCE1F084E5E2413384C149B42B0D072"))
            {
                var projectmanagerList = await GetProjectManagerInform(item.PrjId);




                foreach (var user in projectmanagerList)
                {
                    var attendances = await GetIsjAttendance(item.PrjId, user.userId, month, year);

                    foreach (var attendance in attendances)
                    {

                        var createattendance = ObjectMapper.Map<AttendanceInform, CreateUpdateRealNameAttendanceDto>(attendance);

                        if (createattendance.Result == "正常")//判断是否正常考勤，“正常”就算一天考勤
                        {

                            createattendance.IsjProjectName = item.IsjProjectName;
                            // Tagging entries with this id means that after saving, the check
                            // above skips this class on later runs.
                            createattendance.WorkClassId = "4BCE1F084E5E2413384C149B42B0D072";
                            createattendance.WorkClassName = "项目经理";
                            createattendance.UserName = user.userName;
                            createattendance.FlagAttendance = true;

                            datalist.Add(createattendance);
                        }




                    }

                }

            }

            // This check is independent of the first one, so one class can be generated while the
            // other is skipped.
            if (!list.Any(x => x.WorkClassId == "BE86667205808221FAD7ED510E2A8004"))
            {
                var projectsupervisorList = await GetProjectSupervisorInform(item.PrjId);




                foreach (var user in projectsupervisorList)
                {
                    var attendances = await GetIsjAttendance(item.PrjId, user.userId, month, year);

                    foreach (var attendance in attendances)
                    {

                        var createattendance = ObjectMapper.Map<AttendanceInform, CreateUpdateRealNameAttendanceDto>(attendance);

                        if (createattendance.Result == "正常")//判断是否正常考勤，“正常”就算一天考勤
                        {

                            createattendance.IsjProjectName = item.IsjProjectName;
                            createattendance.WorkClassId = "BE86667205808221FAD7ED510E2A8004";
                            createattendance.WorkClassName = "项目总监";
                            createattendance.UserName = user.userName;
                            createattendance.FlagAttendance = true;

                            datalist.Add(createattendance);
                        }




                    }

                }

            }
        }
        // Nothing is saved until every project is processed, so an exception earlier stores
        // nothing.
        await PostList(datalist);
        // Returns true even when no records were added, including for an empty input.
        return true;
    }

}
