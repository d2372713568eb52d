/*
 * Imports project lists, builds per-company project report tables, and checks access for create,
 * read and delete. Each report method starts from the GetAllReportAsync records for nature "水" and
 * first builds a row for "市"/"主城区". The year and season reports then add one row per winning-bid
 * company from the sort-ordered project list. After that, they fold or drop company rows based on
 * each row's owner text. The year report counts records, while the season report sums
 * ProjectSumWater and three per-status water fields; SummaryAsync returns both. Import, read and
 * delete pass the stored projects through AuthorityConstraintValidate, and create only refuses a
 * duplicate project name.
 */
using System.Linq;
using Sylavex.WaterSupervision.Projects.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sylavex.CommonService.Identities;
using Sylavex.WaterSupervision.Permissions;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using Volo.Abp.Uow;
using Volo.Abp.Auditing;

namespace Sylavex.WaterSupervision.Projects;
using Sylavex.CommonService.Identities;
[Authorize("WaterSupervision.Project")]
public partial class ProjectAppService : CrudAppService<Project,
    ProjectDto, Guid,
    GetInputDto, CreateUpdateProjectDto,
    CreateUpdateProjectDto>, IProjectAppService
{
    /// <summary>
    /// Replaces stored projects by id with the given list. Every stored project whose id appears in
    /// the input must pass AuthorityConstraintValidate before anything is deleted, so one project
    /// outside the user's unit aborts the call with nothing removed. The matches are then deleted,
    /// and the input, mapped a second time into new entities, is inserted. Input rows with no
    /// stored match are simply inserted. Returns true whenever no exception is thrown.
    /// </summary>
    public async Task<bool> InputAsync(List<ProjectDto> input)
    {
        //先删除所有
        var ids = ObjectMapper.Map<List<ProjectDto>, List<Project>>(input).Select(x => x.Id).ToList();
        var list = await Repository.GetListAsync(x => ids.Contains(x.Id));
        foreach (var item in list)
        {
            // Validation runs for all matches before the delete, so the delete only starts once
            // every match has passed.
            await AuthorityConstraintValidate(item);
        }
        // Deleting first frees the ids, so the inserted rows can reuse the same ids as the rows
        // they replace.
        await _repository.DeleteManyAsync(list);
        //再导入
        await _repository.InsertManyAsync(ObjectMapper.Map<List<ProjectDto>, List<Project>>(input));
        return true;
    }

    //api/app/project/summary
    public async Task<object> SummaryAsync(DateTime? startDate, DateTime? endDate)
    {
        // The two reports run one after the other, and each one loads the report records and the
        // full project list again.
        var yearReport = await GetYearReportAsync(startDate, endDate);
        var seasonReport=await GetSeasonReportAsync(startDate, endDate);
        
        // The year table goes under dateReport and the season table under dateReport2.
        return new { dateReport = yearReport, dateReport2 = seasonReport };
    }

    //数据年
    public async Task<object> GetYearReportAsync(DateTime? startDate, DateTime? endDate)
    {
        //总的
        string nature = "水";
        // Builds the yearly table of record counts. Row 0 is the "市"/"主城区" row, counted by the
        // four statuses (在建, 长期停工, 已完工, 已验收) and split by supervisor. Company rows follow, and the
        // folding and reordering steps below then reshape the list.
        var list = new List<ReportProjectDto>();
        //全部共计
        var all = await GetAllReportAsync(nature, startDate, endDate);

        //主城九区
        var nine = new ReportProjectDto()
        {
            CompanyName = "市",
            ProjectInformationNotGivenText = "主城区",
            ProjectSumBuilding = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建").Count(),
            ProjectSumStop = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工").Count(),
            ProjectSumComplete = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工").Count(),
            ProjectSumAcceptance = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已验收").Count(),
            ProjectSumBuildingCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Count(),
            ProjectSumStopCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Count(),
            ProjectSumCompleteCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Count(),

        };
        // The district columns of row 0 count records with no supervising authority, whereas the
        // company rows below match "区住建部门".
        nine.ProjectSumBuildingDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == null).Count();
        nine.ProjectSumStopDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == null).Count();
        nine.ProjectSumCompleteDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == null).Count();
        // ProjectSum adds only the four status counts, and the City and District columns are
        // subsets of them. For example, 3 在建 + 1 长期停工 + 2 已完工 + 0 已验收 gives 6.
        nine.ProjectSum = nine.ProjectSumBuilding + nine.ProjectSumStop + nine.ProjectSumComplete + nine.ProjectSumAcceptance;

        //排到第2
        list.Add(nine);

        //循环清单
        var headers = new List<Header>();
        // Loads every project (page size int.MaxValue) ordered by sortnumber ascending. This order
        // decides which project first represents each company, and so which owner text its row
        // keeps.
        var projectList = await _repository.GetPagedListAsync(null, 0, int.MaxValue, "sortnumber asc");
        
        var projects = projectList.ToList();
        foreach (var project in projects)
        {

            var report = new ReportProjectDto();
            //排除主城区 各部门单位
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "在建")
            {
                // Projects already counted in row 0 are skipped; a "市"/"主城区" project with any
                // status other than these four still gets through.
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "长期停工")
            {
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "已完工")
            {
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "已验收")
            {
                continue;
            }
            //中标企业
            report.CompanyName = project.WinBidCompanyInformation;
            // The owner text stored here is what the folding loop below uses to merge, drop or
            // keep this company's row.
            report.ProjectInformationNotGivenText = project.OwnerCompanyInformation;
            //全部
            report.ProjectSumBuilding = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建").Count();
            // Company counts filter `all` only by company and status, so this company's "市"/"主城区"
            // records are counted here as well as in row 0.
            report.ProjectSumStop = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工").Count();
            report.ProjectSumComplete = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工").Count();
            report.ProjectSumAcceptance = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已验收").Count();
            //市质监
            report.ProjectSumBuildingCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Count();
            report.ProjectSumStopCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Count();
            report.ProjectSumCompleteCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Count();

            //住建部门
            report.ProjectSumBuildingDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "区住建部门").Count();
            report.ProjectSumStopDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "区住建部门").Count();
            report.ProjectSumCompleteDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "区住建部门").Count();
            // As in row 0, the total is the four status counts and nothing else.
            report.ProjectSum=report.ProjectSumBuilding+ report.ProjectSumStop+ report.ProjectSumComplete+ report.ProjectSumAcceptance ;

            //如果已经重复
            if (list.Any(x => x.CompanyName == report.CompanyName))
            {
                // Only the first project for each company name adds a row; later projects of that
                // company are computed and discarded. A company named "市" never gets a row,
                // because row 0 already holds that name, and a null company name gets at most one
                // row.
                continue;
            }

            //全部
            list.Add(report);

            
        }
        // Since names are unique by now, each group holds one row and only the keys are used
        // below. ToDictionary materializes the keys, so the list can be changed inside the loop.
        var companySums = list.Where(x => x.CompanyName != null).GroupBy(x => x.CompanyName).ToDictionary(g => g.Key, g => g.Sum(x => x.ProjectSum));
        //查询第2项的公司
        foreach (var dict in companySums)
        {
            // Skipping these names keeps row 0 ("市") and any company row named "主城区" in place.
            if(dict .Key =="主城区"|| dict.Key=="区（市）管理处"||dict.Key=="市")
            {
                continue;
            }
            // The new row has no owner text and sums only the company's rows whose owner text is
            // "区住建部门". With one row per company, it is either a copy of that row or all zeros.
            var sumReport = new ReportProjectDto() { CompanyName = dict.Key };
            //全部
            sumReport.ProjectSumBuilding = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuilding);
            sumReport.ProjectSumStop = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStop);
            sumReport.ProjectSumComplete = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumComplete);
            sumReport.ProjectSumAcceptance = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumAcceptance);
            //市质监
            sumReport.ProjectSumBuildingCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuildingCity);
            sumReport.ProjectSumStopCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStopCity);
            sumReport.ProjectSumCompleteCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumCompleteCity);
            //住建部门
            sumReport.ProjectSumBuildingDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuildingDistrict);
            sumReport.ProjectSumStopDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStopDistrict);
            sumReport.ProjectSumCompleteDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumCompleteDistrict);

            sumReport.ProjectSum = sumReport.ProjectSumBuilding + sumReport.ProjectSumStop + sumReport.ProjectSumComplete + sumReport.ProjectSumAcceptance;

            // Removes the company's row if its owner text is "区住建部门", "主城区", "区（市）管理处" or "市".
            // Rows with any other owner text stay in the list.
            list.RemoveAll(x => x.CompanyName == dict.Key && (x.ProjectInformationNotGivenText == "区住建部门" || x.ProjectInformationNotGivenText == "主城区" || x.ProjectInformationNotGivenText == "区（市）管理处" || x.ProjectInformationNotGivenText == "市"));
            // Example: company A with owner "区住建部门" and ProjectSum 5 is removed and re-added at
            // the end with a blank owner. Company B with owner "主城区" gets a zero sum and is
            // dropped. Company C with another owner keeps its row, and no extra row is added for
            // it.
            if (sumReport.ProjectSum > 0) list.Add(sumReport);
        }

        // A company row named "主城区" survives the folding loop because that key is skipped.
        var nine1 = list.FirstOrDefault(x => x.CompanyName == "主城区");
        if (nine1 != null)
        {
            list.Remove(nine1);
            // Row 0 is never removed, so after the Remove the list has at least one row and
            // Insert(1) places this row right after row 0.
            list.Insert(1, nine1);
        }
    

        // headers is never filled, so the client always receives an empty list.
        return new { result = list, headers = headers };

    }
    //数据季
    public async Task<object> GetSeasonReportAsync(DateTime? startDate, DateTime? endDate)
    {
        //总的
        string nature = "水";
        // Same layout and steps as the yearly table, but every status column sums ProjectSumWater
        // instead of counting records. The season table also adds three water columns, each taken
        // from its own per-status field.
        var list = new List<ReportProjectDto>();
        //全部共计
        var all = await GetAllReportAsync(nature, startDate, endDate);

        //主城九区
        var nine = new ReportProjectDto()
        {
            CompanyName = "市",
            ProjectInformationNotGivenText = "主城区",
            ProjectSumBuilding = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建").Sum(x=>x.ProjectSumWater),
            ProjectSumStop = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工").Sum(x => x.ProjectSumWater),
            ProjectSumComplete = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工").Sum(x => x.ProjectSumWater),
            ProjectSumAcceptance = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已验收").Sum(x => x.ProjectSumWater),
            ProjectSumBuildingCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater),
            ProjectSumStopCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater),
            ProjectSumCompleteCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater),

        };
        // As in the yearly table, the district columns of row 0 use a null supervising authority.
        nine.ProjectSumBuildingDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == null).Sum(x => x.ProjectSumWater);
        nine.ProjectSumStopDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == null).Sum(x => x.ProjectSumWater);
        nine.ProjectSumCompleteDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == null).Sum(x => x.ProjectSumWater);
        // ProjectSum is the sum of the four ProjectSumWater-based status columns; the three water
        // columns below are not part of it.
        nine.ProjectSum = nine.ProjectSumBuilding + nine.ProjectSumStop + nine.ProjectSumComplete + nine.ProjectSumAcceptance;

        // Each water column sums its matching field over records of that status only, for example
        // ProjectSumStopWater over 长期停工 records.
        nine.ProjectSumBuildingWater = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建").Sum(x => x.ProjectSumBuildingWater);
        nine.ProjectSumStopWater = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工").Sum(x => x.ProjectSumStopWater);
        nine.ProjectSumCompleteWater = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工").Sum(x => x.ProjectSumCompleteWater);
        //排到第2
        list.Add(nine);

        //循环清单
        var headers = new List<Header>();
        // The sortnumber order again decides which project's owner text each company row keeps.
        var projectList = await _repository.GetPagedListAsync(null, 0, int.MaxValue, "sortnumber asc");

        var projects = projectList.ToList();
        foreach (var project in projects)
        {

            var report = new ReportProjectDto();
            //排除主城区 各部门单位
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "在建")
            {
                // These skips match the statuses folded into row 0, as in the yearly table.
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "长期停工")
            {
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "已完工")
            {
                continue;
            }
            if (project.WaterManagementInformationShort == "市" && project.OwnerCompanyInformation == "主城区" && project.SectionStatus == "已验收")
            {
                continue;
            }

            report.CompanyName = project.WinBidCompanyInformation;
            // The owner text drives the merge, drop or keep decision in the folding loop.
            report.ProjectInformationNotGivenText = project.OwnerCompanyInformation;
            //全部
            report.ProjectSumBuilding = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建").Sum(x => x.ProjectSumWater);
            report.ProjectSumStop = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工").Sum(x => x.ProjectSumWater);
            report.ProjectSumComplete = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工").Sum(x => x.ProjectSumWater);
            report.ProjectSumAcceptance = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已验收").Sum(x => x.ProjectSumWater);
            //市质监
            report.ProjectSumBuildingCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater);
            report.ProjectSumStopCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater);
            report.ProjectSumCompleteCity = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Sum(x => x.ProjectSumWater);

            //住建部门
            report.ProjectSumBuildingDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "区住建部门").Sum(x => x.ProjectSumWater);
            report.ProjectSumStopDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "区住建部门").Sum(x => x.ProjectSumWater);
            report.ProjectSumCompleteDistrict = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "区住建部门").Sum(x => x.ProjectSumWater);
            // The total again covers only the four status columns; the water columns follow
            // separately.
            report.ProjectSum = report.ProjectSumBuilding + report.ProjectSumStop + report.ProjectSumComplete + report.ProjectSumAcceptance;
            //上半年
            report.ProjectSumBuildingWater = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "在建").Sum(x => x.ProjectSumBuildingWater);
            report.ProjectSumStopWater = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "长期停工").Sum(x => x.ProjectSumStopWater);
            report.ProjectSumCompleteWater = all.Where(x => x.WinBidCompanyInformation == project.WinBidCompanyInformation && x.SectionStatus == "已完工").Sum(x => x.ProjectSumCompleteWater);
            //如果已经重复
            if (list.Any(x => x.CompanyName == report.CompanyName))
            {
                // The first project per company name wins, as in the yearly table.
                continue;
            }

            //全部
            list.Add(report);

        }
        // Only the keys are used, and materializing them lets the loop modify the list.
        var companySums = list.Where(x => x.CompanyName != null).GroupBy(x => x.CompanyName).ToDictionary(g => g.Key, g => g.Sum(x => x.ProjectSum));
        //查询第2项的公司
        foreach (var dict in companySums)
        {
            // Row 0 and a company named "主城区" are left untouched here.
            if (dict.Key == "主城区" || dict.Key == "区（市）管理处" || dict.Key == "市")
            {
                continue;
            }
            // Sums only the company's "区住建部门" row, so the new row is a copy of it or all zeros.
            var sumReport = new ReportProjectDto() { CompanyName = dict.Key };
            //全部
            sumReport.ProjectSumBuilding = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuilding);
            sumReport.ProjectSumStop = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStop);
            sumReport.ProjectSumComplete = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumComplete);
            sumReport.ProjectSumAcceptance = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumAcceptance);
            //市质监
            sumReport.ProjectSumBuildingCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuildingCity);
            sumReport.ProjectSumStopCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStopCity);
            sumReport.ProjectSumCompleteCity = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumCompleteCity);
            //住建部门
            sumReport.ProjectSumBuildingDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuildingDistrict);
            sumReport.ProjectSumStopDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStopDistrict);
            sumReport.ProjectSumCompleteDistrict = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumCompleteDistrict);

            sumReport.ProjectSum = sumReport.ProjectSumBuilding + sumReport.ProjectSumStop + sumReport.ProjectSumComplete + sumReport.ProjectSumAcceptance;

            // The water columns are carried over from the same "区住建部门" row.
            sumReport.ProjectSumBuildingWater = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumBuildingWater);
            sumReport.ProjectSumStopWater = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumStopWater);
            sumReport.ProjectSumCompleteWater = list.Where(x => x.CompanyName == dict.Key && x.ProjectInformationNotGivenText == "区住建部门").Sum(x => x.ProjectSumCompleteWater);


            // Same removal rule as the yearly table; rows with other owner texts stay.
            list.RemoveAll(x => x.CompanyName == dict.Key && (x.ProjectInformationNotGivenText == "区住建部门" || x.ProjectInformationNotGivenText == "主城区" || x.ProjectInformationNotGivenText == "区（市）管理处" || x.ProjectInformationNotGivenText == "市"));
            // The test looks only at the ProjectSumWater-based total, so a folded company whose
            // four status columns sum to 0 is not re-added even if its water columns are non-zero.
            if (sumReport.ProjectSum > 0) list.Add(sumReport);
        }

        // A row named "主城区" is moved to index 1, behind row 0, which always remains.
        var nine1 = list.FirstOrDefault(x => x.CompanyName == "主城区");
        if (nine1 != null)
        {
            list.Remove(nine1);
            list.Insert(1, nine1);
        }
        // headers stays empty here as well.
        return new { result = list, headers = headers };

    }
    /// <summary>
    /// Returns only the "市"/"主城区" row under dateReport, with an empty headers list. Its values are
    /// counted exactly like row 0 of the yearly table, and no company rows are produced.
    /// </summary>
    public async Task<object> GetReportAsync(DateTime? startDate, DateTime? endDate)
    {
        //总的
        string nature = "水";
        var list = new List<ReportProjectDto>();
        //全部共计
        var all = await GetAllReportAsync(nature, startDate, endDate);
        //主城九区
        var nine = new ReportProjectDto()
        {
            CompanyName = "市",
            ProjectInformationNotGivenText= "主城区",
            ProjectSumBuilding = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建").Count(),
            ProjectSumStop = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工").Count(),
            ProjectSumComplete = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工").Count(),
            ProjectSumAcceptance = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已验收").Count(),
            ProjectSumBuildingCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Count(),
            ProjectSumStopCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Count(),
            ProjectSumCompleteCity = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Count(),

        };
        // District columns here also count records with no supervising authority.
        nine.ProjectSumBuildingDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation==null).Count();
        nine.ProjectSumStopDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == null).Count();
        nine.ProjectSumCompleteDistrict = all.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == "主城区" && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == null).Count();
        nine.ProjectSum = nine.ProjectSumBuilding + nine.ProjectSumStop + nine.ProjectSumComplete + nine.ProjectSumAcceptance;
        //排到第2
        list.Add(nine);

        var headers = new List<Header>();
        return new { dateReport = list, headers = headers };
    }


    /// <summary>
    /// Rejects a project whose ProjectName exactly equals an existing one, using the localized
    /// "ProjectNameAlreadyExists" message, then defers to the base create. No organization check is
    /// made on create.
    /// </summary>
    public override async Task<ProjectDto> CreateAsync(CreateUpdateProjectDto input)
    {
        if (await Repository.AnyAsync(x => x.ProjectName == input.ProjectName))
        {
            throw new UserFriendlyException(L["ProjectNameAlreadyExists"]);
        }

        var item = await base.CreateAsync(input);
        return item;
    }

    #region 根据用户进行数据隔离
    /// <summary>
    /// Not exposed as a remote service. It loads the project by id and runs
    /// AuthorityConstraintValidate before mapping, so a user whose organization unit is none of the
    /// project's companies gets "非本单位项目" instead of the data.
    /// </summary>
    [RemoteService(false)]
    public override async Task<ProjectDto> GetAsync(Guid id)
    {
        //不是本人的单位项目，那么不应该看到项目信息
        var item = await Repository.FirstOrDefaultAsync(x => x.Id == id);
        //验证
        await AuthorityConstraintValidate(item);
        return ObjectMapper.Map<Project, ProjectDto>(item);
    }

    /// <summary>
    /// Gathers the company id for each role whose display text is non-empty, then throws "非本单位项目"
    /// unless the current user's organization unit id is among them. A project with all six texts
    /// empty can never pass. Example: WinBidCompanyInformation "X" with WinBidCompanyId G passes a
    /// user in unit G. A user in unit H passes only if another filled role carries H.
    /// </summary>
    private async Task AuthorityConstraintValidate(Project item)
    {
        List<Guid?> ids = new List<Guid?>();
        // An id is considered only when its matching text is filled; an id whose text is empty is
        // ignored.
        if (string.IsNullOrEmpty(item.WinBidCompanyInformation) == false)
        {
            ids.Add(item.WinBidCompanyId);
        }
        if (string.IsNullOrEmpty(item.DesignPublishCompanyInformation) == false)
        {
            ids.Add(item.DesignPublishCompanyId);
        }
        if (string.IsNullOrEmpty(item.CheckCompanyInformation) == false)
        {
            ids.Add(item.CheckCompanyId);
        }
        if (string.IsNullOrEmpty(item.OwnerCompanyInformation) == false)
        {
            ids.Add(item.OwnerCompanyID);
        }
        if (string.IsNullOrEmpty(item.SuperviseCompanyInformation) == false)
        {
            // This check tests SuperviseCompanyInformation but adds SupervisingAuthorityId.
            ids.Add(item.SupervisingAuthorityId);
        }
        if (string.IsNullOrEmpty(item.ConstructionCompanyInformation) == false)
        {
            ids.Add(item.ConstructionCompanyId);
        }
        // GetOrganizationUnitId comes from the Sylavex.CommonService.Identities extensions; the
        // match is an exact equality within the list.
        if (ids.Contains(CurrentUser.GetOrganizationUnitId()) == false)
        {
            throw new UserFriendlyException("非本单位项目");
        }
    }

    /// <summary>
    /// Not exposed as a remote service. The project is loaded and checked first, so the base delete
    /// is reached only when the current user's unit is one of its companies.
    /// </summary>
    [RemoteService(false)]
    public override async Task DeleteAsync(Guid id)
    {
        var item = await Repository.FirstOrDefaultAsync(x => x.Id == id);
        await AuthorityConstraintValidate(item);
        await base.DeleteAsync(id);
    }
    #endregion
}
