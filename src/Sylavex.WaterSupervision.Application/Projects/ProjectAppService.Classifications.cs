/*
 * Builds a per-unit project report for a creation-time window: GetClassificationsAsync loads
 * projects, normalizes their owner names into report unit names, counts projects by status for
 * every unit in WaterSupervisionConsts.DictSubordinate, rolls the city and district rows up into
 * the "市管", "区管" and "全市" rows, drops empty rows, and returns the rows with column headers.
 * CalculateSectionSum is shared with the other part of ProjectAppService, where the refresh
 * methods use it to recompute a project's stored section aggregates from its Section rows.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using System.Text.Json;
using Volo.Abp.ObjectMapping;
using System.Web;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Net.Http.Headers;


namespace Sylavex.WaterSupervision.Projects;


public partial class ProjectAppService : CrudAppService<Project, ProjectDto, Guid, GetInputDto,CreateUpdateProjectDto, CreateUpdateProjectDto>, IProjectAppService
{

    /// <summary>
    /// Recomputes the section-derived fields of one project in place and returns the same instance,
    /// so callers may ignore the return value. Only sections whose ProjectID equals item.Id count,
    /// so a shared list covering many projects can be passed.
    /// </summary>
    private Project CalculateSectionSum(Project item, List<Section> sectionList)
    {
        var list = sectionList.Where(x => x.ProjectID == item.Id);
        if (list != null)
        {
            // Each status literal is counted separately; a section with any other status adds to
            // none of the four counts.
            item.SectionSumBuilding = list.Where(x => x.SectionStatus == "在建").Count();

            item.SectionSumStop = list.Where(x => x.SectionStatus == "长期停工").Count();

            item.SectionSumComplete = list.Where(x => x.SectionStatus == "已完工").Count();

            item.SectionSumAcceptance = list.Where(x => x.SectionStatus == "已验收").Count();

            // SectionSum covers only under-construction and long-term-stopped sections, not
            // completed or accepted ones; for example 2 "在建", 1 "长期停工" and 4 "已完工" give SectionSum
            // 3.
            item.SectionSum = item.SectionSumBuilding + item.SectionSumStop;

            // The project status is the first status, in this order, that has at least one
            // section; 1 "在建" plus 3 "已完工" gives "在建". With no matching sections the existing
            // SectionStatus is kept.
            if (item.SectionSumBuilding > 0)
                item.SectionStatus = "在建";
            else if (item.SectionSumStop > 0)
            {
                item.SectionStatus = "长期停工";
            }
            else if (item.SectionSumComplete > 0)
            {
                item.SectionStatus = "已完工";
            }
            else if(item.SectionSumAcceptance > 0)
            {
                item.SectionStatus = "已验收";
            }

            // The numeric totals are plain sums over the project's sections and are 0 when it has
            // none.
            item.SupervisionSum = list.Sum(x => x.SupervisionSum);
            item.DangerousProjectBuildingSum = list.Sum(x => x.DangerousProjectBuildingSum);
            item.DangerousProjectSum = list.Sum(x => x.DangerousProjectSum);
            item.RiskSourceBuildingSum = list.Sum(x => x.RiskSourceBuildingSum);
            item.RiskSourceSum = list.Sum(x => x.RiskSourceSum);
            item.HazardSum = list.Sum(x => x.HazardSum);
            item.ReplySum = list.Sum(x => x.ReplySum);
        }
        return item;
    }

    private Project UpdateProps(Project item, List<Section> sectionList)
    {
        var list = sectionList.Where(x => x.ProjectID == item.Id);
        return item;
    }
    /// <summary>
    /// Returns an anonymous object { headers, items } in which items holds the ReportProjectDto
    /// rows still present after zero-total rows are removed.
    /// </summary>
    public async Task<dynamic> GetClassificationsAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        // A missing start falls back to a fixed start date and a missing end to the current local
        // time, so the window is always closed.
        if (startDate == null)
        {
            startDate = new DateTime(2022, 6, 1);
        }
        if (endDate == null)
        {
            endDate = DateTime.Now;
        }
       List< ReportProjectDto> reportDtos = new List<ReportProjectDto>();
        var report = new ReportProjectDto();
        // Both bounds are inclusive on CreationTime.
        var items = await _repository.GetListAsync(x => x.CreationTime >= startDate && x.CreationTime <= endDate);
        var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(items);
        foreach (var project in itemDtos)
        {
            int number = 0;
            // Only city-managed projects have their owner rewritten into a unit name; district
            // projects keep their owner text except when it is null.
            if (project.WaterManagementInformationShort == "市")
            {
                
                if (project.OwnerCompanyInformation == null)
                    project.OwnerCompanyInformation = "市其它";
                else
                {
                    // Owner text may hold "unit/contact/phone"; only the part before the first "/"
                    // names the unit.
                    project.OwnerCompanyInformation = project.OwnerCompanyInformation.Split("/")[0];
                    // When the name is absent, TryGetValue sets number to 0, which sends it into
                    // the remapping branch below.
                    WaterSupervisionConsts.DictSubordinate.TryGetValue(project.OwnerCompanyInformation, out number);
                    // Names mapped to 100–300 are kept as they are. Any other name, say "X" with
                    // no entry, is looked up in DictCompany and becomes its mapped value, or "市其它"
                    // if DictCompany has none.
                    if (number < 100 || number > 300)
                    {
                        bool isKnownCompany = WaterSupervisionConsts.DictCompany.TryGetValue(project.OwnerCompanyInformation, out var inform);
                        if (!isKnownCompany)
                        {
                            inform = "市其它";
                        }
                        project.OwnerCompanyInformation = inform;
                    }
                }
            }
            else
            {
                if (project.OwnerCompanyInformation == null)
                    project.OwnerCompanyInformation = "区其它";
            }
        }
       
        // One report row is built per DictSubordinate entry, carrying that entry's number and
        // name, so the dictionary fixes both the row set and the row order.
        foreach (var dict in WaterSupervisionConsts.DictSubordinate)
        {
            report = new ReportProjectDto();
            report.ReportNumber = dict.Value;
            report.CompanyName = dict.Key;
            // Numbers below 200 are city units: a project counts when it is city-managed and its
            // normalized owner equals the row name.
            if (dict.Value < 200)
            {
                report.ProjectSumBuilding = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "在建").Count();
                report.ProjectSumStop = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "长期停工").Count();
                report.ProjectSumComplete = itemDtos.Where(x =>x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "已完工").Count();
                report.ProjectSumAcceptance = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "已验收").Count();

                // For city rows the water counts include only projects supervised by "市质监站".
                report.ProjectSumBuildingWater = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "市质监站").Count();
                report.ProjectSumStopWater = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "市质监站").Count();
                report.ProjectSumCompleteWater = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "市质监站").Count();
            }
            else
            {
                // Numbers of 200 and above match the row name against the management field, so
                // these rows group projects by district.
                report.ProjectSumBuilding = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "在建").Count();
                report.ProjectSumStop = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "长期停工").Count();
                report.ProjectSumComplete = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "已完工").Count();
                report.ProjectSumAcceptance = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "已验收").Count();

                // For district rows the water count is the total minus the projects supervised by
                // "区住建部门"; 5 under construction with 2 of those gives 3.
                report.ProjectSumBuildingWater = report.ProjectSumBuilding - itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName  && x.SectionStatus == "在建" && x.SupervisingAuthorityInformation == "区住建部门").Count();
                report.ProjectSumStopWater = report.ProjectSumStop - itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "长期停工" && x.SupervisingAuthorityInformation == "区住建部门").Count();
                report.ProjectSumCompleteWater = report.ProjectSumComplete - itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "已完工" && x.SupervisingAuthorityInformation == "区住建部门").Count();
            }
            // The totals add building, stopped and completed counts; accepted projects are counted
            // separately and left out of ProjectSum.
            report.ProjectSum = report.ProjectSumBuilding + report.ProjectSumStop + report.ProjectSumComplete;
            report.ProjectSumWater = report.ProjectSumBuildingWater + report.ProjectSumStopWater + report.ProjectSumCompleteWater;
            reportDtos.Add(report);
        }
        // The rollup rows are found by name among the rows just built, so those names must be
        // DictSubordinate keys.
        var cityReport = reportDtos.Where(x => x.CompanyName == "市管").FirstOrDefault();
        var districtReport =  reportDtos.Where(x => x.CompanyName == "区管").FirstOrDefault();
        var totalReport =  reportDtos.Where(x => x.CompanyName == "全市").FirstOrDefault();
        foreach (var dto in reportDtos)
        {  
            // Rows numbered strictly between 100 and 200 add into the city rollup and rows
            // strictly between 200 and 300 into the district rollup; any other row adds into this
            // fresh object, which is then dropped.
            var select = new ReportProjectDto();
            if (dto.ReportNumber > 100 && dto.ReportNumber < 200)
                select = cityReport;
            if (dto.ReportNumber > 200 && dto.ReportNumber < 300)
                select = districtReport;
            select.ProjectSum += dto.ProjectSum;
            select.ProjectSumBuilding += dto.ProjectSumBuilding;
            select.ProjectSumStop += dto.ProjectSumStop;
            select.ProjectSumComplete += dto.ProjectSumComplete;
            select.ProjectSumAcceptance += dto.ProjectSumAcceptance;
            select.ProjectSumWater += dto.ProjectSumWater;
            select.ProjectSumBuildingWater += dto.ProjectSumBuildingWater;
            select.ProjectSumStopWater += dto.ProjectSumStopWater;
            select.ProjectSumCompleteWater += dto.ProjectSumCompleteWater;
        }
        var tempList = new List<ReportProjectDto>();
        tempList.Add(cityReport);
        tempList.Add(districtReport);
        // The overall row is recomputed from the city and district rollups only, replacing
        // whatever its own loop pass counted.
        totalReport.ProjectSum = tempList.Sum(x => x.ProjectSum);
        totalReport.ProjectSumBuilding = tempList.Sum(x => x.ProjectSumBuilding);
        totalReport.ProjectSumStop = tempList.Sum(x => x.ProjectSumStop);
        totalReport.ProjectSumComplete = tempList.Sum(x => x.ProjectSumComplete);
        totalReport.ProjectSumAcceptance = tempList.Sum(x => x.ProjectSumAcceptance);
        totalReport.ProjectSumWater = tempList.Sum(x => x.ProjectSumWater);
        totalReport.ProjectSumBuildingWater = tempList.Sum(x => x.ProjectSumBuildingWater);
        totalReport.ProjectSumStopWater = tempList.Sum(x => x.ProjectSumStopWater);
        totalReport.ProjectSumCompleteWater = tempList.Sum(x => x.ProjectSumCompleteWater);
        // Rows whose ProjectSum is 0 are removed, rollup rows included.
        foreach (var dict in WaterSupervisionConsts.DictSubordinate)
        {
            var dto = reportDtos.Where(x => x.CompanyName == dict.Key).FirstOrDefault();
            if (dto.ProjectSum == 0)
                reportDtos.Remove(dto);
        }
        // Each header pairs the DictProjectReport key as the display title with the camel-cased
        // dictionary value as the field key.
        List <Header> headers = new List <Header> ();
        foreach (var dict in WaterSupervisionConsts.DictProjectReport)
        {
            var header = new Header();
            header.title = dict.Key;
            header.value = dict.Value.ToCamelCase();
            headers.Add(header);
        }
            

        return new {
            headers,
            items = reportDtos
        };
    }
}
