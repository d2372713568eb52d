/*
 * Builds the section supervision report. It loads the sections created within a date window and
 * normalizes each section's owner unit in place. It then writes one statistics row for each entry
 * of WaterSupervisionConsts.DictSubordinate. Rows numbered below 200 match sections by owner unit,
 * and the others match by water management short name. Rows in the 100–200 and 200–300 ranges are
 * then added into the "市管" and "区管" rows, those two rows are summed into "全市", and only after that
 * are rows with a zero SectionSum dropped. Column headers built from DictSectionReport are
 * returned together with the rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.Sections.Dtos;
using Volo.Abp.Application.Services;
using System.Linq.Dynamic.Core;
using Volo.Abp.Application.Dtos;
using Sylavex.WaterSupervision;
using System.Linq.Expressions;

namespace Sylavex.WaterSupervision.Sections
{
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {
        /// <summary>
        /// Both dates are inclusive bounds on CreationTime, and a null bound is replaced by a
        /// default. The tuple holds the headers first and the statistics rows second.
        /// </summary>
        public virtual async Task<(List<Header>, List<ReportSectionDto>)> GetReportListAsync(DateTime? startDate, DateTime? endDate)
        {
            #region 处理查询参数
            // 设置默认开始时间
            if (startDate == null)
            {
                // This fixed start applies only when the caller passes null, so an omitted start
                // takes in every section created since this date.
                startDate = new DateTime(2022, 6, 1);
            }
            // 设置默认结束时间
            if (endDate == null)
            {
                // DateTime.Now is local time, so the default window ends at the moment of the
                // call.
                endDate = DateTime.Now;
            }
            #endregion
            List<ReportSectionDto> reportDtoList = new List<ReportSectionDto>(); // 最终返回的模块统计列表
            ReportSectionDto report = new ReportSectionDto();

            // 一次性检索时间段内的所有项目数据，避免循环内的重复数据库往返 (性能优化)
            var sectionsDto = ObjectMapper.Map<List<Section>, List<SectionDto>>((await _repository.GetListAsync(x => x.CreationTime >= startDate && x.CreationTime <= endDate)).ToList());

            #region 替换部分单位的归属公司和所属单位为全称
            // The DTOs are changed in place, so every later filter on OwnerCompanyInformation sees
            // the normalized value rather than the stored one.
            foreach (SectionDto section in sectionsDto)
            {
                if (section.WaterManagementInformationShort == "市")
                {
                    // 如果归属公司为空，rename为本级
                    if (section.OwnerCompanyInformation == null)
                    {
                        section.OwnerCompanyInformation = "市其它";
                    }
                    else
                    {
                        // Keeps only the text before the first "/", so "A/B" becomes "A", and a
                        // value with no "/" stays as it is.
                        section.OwnerCompanyInformation = section.OwnerCompanyInformation.Split("/")[0];
                        // 如果他不是所辖单位，rename为市管
                        WaterSupervisionConsts.DictSubordinate.TryGetValue(section.OwnerCompanyInformation, out int reportNumberCompany);
                        // When the key is absent, TryGetValue leaves reportNumberCompany at 0.
                        // Unknown owners therefore take this branch, along with known ones
                        // numbered outside 100–300. An owner numbered 150 keeps its name, while a
                        // missing owner or one numbered 400 is renamed.
                        if (reportNumberCompany < 100 || reportNumberCompany > 300)
                        {
                            // DictCompany supplies the replacement name, and an owner with no
                            // entry there falls back to "市其它".
                            if (!WaterSupervisionConsts.DictCompany.TryGetValue(section.OwnerCompanyInformation, out string valTown))
                            {
                                valTown = "市其它";
                            }
                            section.OwnerCompanyInformation = valTown;
                        }
                    }
                }
                else
                {
                    // 如果归属公司为空，rename为本级
                    if (section.OwnerCompanyInformation == null)
                    {
                        // Outside "市", only a null owner is replaced, because the rows for these
                        // sections are matched by short name rather than by owner.
                        section.OwnerCompanyInformation = "区其它";
                    }
                }
            }
            #endregion

            // --- 在内存中进行一次分组，以 模块.水管单位简称.所属单位 合并所有统计数据 ---
            var projectGroups = sectionsDto
                .Where(section => section.SectionStatus != "已验收")
                .GroupBy(section => new
                {
                    section.ProjectNumber,
                    section.WaterManagementInformationShort,
                    section.OwnerCompanyInformation // 所属单位
                })
            // 投影到 GetReportListAsync 中共享的 project 匿名类型
                .Select(g => new
                {
                    g.Key.ProjectNumber,
                    g.Key.WaterManagementInformationShort,
                    g.Key.OwnerCompanyInformation
                });

            // 遍历 DictSubordinate 生成报表行
            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                // Each row needs its own instance, otherwise every entry added to reportDtoList
                // would be the same object.
                report = new ReportSectionDto();

                // ReportNumber picks the matching rule below and later decides which summary row
                // receives this row's values.
                report.ReportNumber = dict.Value;
                report.CompanyName = dict.Key;

                /// 110-200为市管公司下的单位，210-300为区管公司下的单位
                if (dict.Value < 200)
                {
                    // 市管合并下的单位 (内存操作)
                    report.ProjectSum = projectGroups
                        .Where(x => x.OwnerCompanyInformation == dict.Key)
                        .Select(x => x.ProjectNumber)
                        .Distinct()
                        .Count();
                    #region 计算各阶段的标段数量
                    // Stage counts include every status, 已验收 among them. ProjectSum above uses
                    // projectGroups, which excludes 已验收 sections, so a project whose sections in
                    // this unit are all accepted is not counted as a project.
                    report.SectionSumBuilding = sectionsDto.Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建").Count();
                    report.SectionSumStop = sectionsDto.Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "长期停工").Count();
                    report.SectionSumComplete = sectionsDto.Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "已完工").Count();
                    report.SectionSumAcceptance = sectionsDto.Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "已验收").Count();

                    // 汇总标段数量
                    report.SectionSum = report.SectionSumBuilding
                        + report.SectionSumStop
                        + report.SectionSumComplete;
                    #endregion
                    # region 
                    // The five risk and supervision totals cover only sections in status 在建,
                    // whatever the other status counts are.
                    report.DangerousProjectBuildingSum = sectionsDto
                        .Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.DangerousProjectBuildingSum);
                    report.RiskSourceBuildingSum = sectionsDto
                        .Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.RiskSourceBuildingSum);
                    report.SupervisionSum = sectionsDto
                        .Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.SupervisionSum);
                    report.HazardSum = sectionsDto
                        .Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.HazardSum);
                    report.ReplySum = sectionsDto
                        .Where(section => section.OwnerCompanyInformation == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.ReplySum);
                    #endregion
                }
                else
                {
                    // 区管公司下的单位 (内存操作)
                    report.ProjectSum = projectGroups
                        .Where(x => x.WaterManagementInformationShort == dict.Key)
                        .Select(x => x.ProjectNumber)
                        .Distinct()
                        .Count();
                    #region 计算各阶段的标段数量
                    // These counts mirror the branch above but are keyed on
                    // WaterManagementInformationShort. The owner names normalized earlier
                    // therefore play no part in these rows.
                    report.SectionSumBuilding = sectionsDto.Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建").Count();
                    report.SectionSumStop = sectionsDto.Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "长期停工").Count();
                    report.SectionSumComplete = sectionsDto.Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "已完工").Count();
                    report.SectionSumAcceptance = sectionsDto.Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "已验收").Count();
                    // 汇总标段数量
                    report.SectionSum = report.SectionSumBuilding
                        + report.SectionSumStop
                        + report.SectionSumComplete ;
                    #endregion
                    #region 
                    report.DangerousProjectBuildingSum = sectionsDto
                        .Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.DangerousProjectBuildingSum);
                    report.RiskSourceBuildingSum = sectionsDto
                        .Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.RiskSourceBuildingSum);
                    report.SupervisionSum = sectionsDto
                        .Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.SupervisionSum);
                    report.HazardSum = sectionsDto
                        .Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.HazardSum);
                    report.ReplySum = sectionsDto
                        .Where(section => section.WaterManagementInformationShort == dict.Key && section.SectionStatus == "在建")
                        .Sum(x => x.ReplySum);
                    #endregion
                }
                // Rows are added in the enumeration order of DictSubordinate, and the returned
                // list keeps that order.
                reportDtoList.Add(report);
            }

            #region 计算市管和区管汇总
            // The three summary rows are looked up by name among the rows just built. If
            // DictSubordinate has no such key, the lookup yields null and the accumulation or
            // total steps below throw.
            var reportTown = reportDtoList.Where(x => x.CompanyName == "市管").FirstOrDefault();
            var reportDistrict = reportDtoList.Where(x => x.CompanyName == "区管").FirstOrDefault();
            var totalReport = reportDtoList.Where(x => x.CompanyName == "全市").FirstOrDefault();
            // 统计这两家合并
            foreach (var row in reportDtoList) {
                // 创建一个新的对象引用，用于引用需要累加的目标行
                var targetReport = new ReportSectionDto();
                // 这个循环将所有项目信息合并为市管和辖区管2家，最后再加上合计，存储在最后两行

                // 判断数字在100-200之间，累计值集合到倒数第3行
                if (row.ReportNumber > 100 && row.ReportNumber < 200)
                {
                    // Both bounds are exclusive, so 150 goes to the 市管 row. A row numbered exactly
                    // 100, 200 or 300, or outside these ranges, keeps the fresh object created
                    // above, and its values are discarded.
                    targetReport = reportTown;
                }
                // 110-200为市管公司下的单位，210-300为区管公司下的单位
                // 判断数字在200-300之间，累计值集合到倒数第2行
                if (row.ReportNumber > 200 && row.ReportNumber < 300)
                {
                    // For example, 250 goes to the 区管 row.
                    targetReport = reportDistrict;
                }

                // --- 累加所有统计数据 ---
                targetReport.ProjectSum += row.ProjectSum;

                // Every field is summed row by row. ProjectSum holds distinct projects per row, so
                // a project appearing under two units counts twice in the summary.
                targetReport.SectionSum += row.SectionSum;
                targetReport.SectionSumBuilding += row.SectionSumBuilding;
                targetReport.SectionSumStop += row.SectionSumStop;
                targetReport.SectionSumComplete += row.SectionSumComplete;
                targetReport.SectionSumAcceptance += row.SectionSumAcceptance;

                targetReport.DangerousProjectBuildingSum += row.DangerousProjectBuildingSum;
                targetReport.RiskSourceBuildingSum += row.RiskSourceBuildingSum;
                targetReport.SupervisionSum += row.SupervisionSum;
                targetReport.HazardSum += row.HazardSum;
                targetReport.ReplySum += row.ReplySum;
            }
            // 合计
            List<ReportSectionDto> sumReport = new List<ReportSectionDto>();
                sumReport.Add(reportTown);
                sumReport.Add(reportDistrict);
            // The 全市 row's values from the main loop are overwritten and become the sum of the 市管
            // and 区管 rows only. For example, SectionSum values of 12 and 8 give 20.
            totalReport.ProjectSum = sumReport.Sum(x => x.ProjectSum);
            totalReport.SectionSum = sumReport.Sum(x => x.SectionSum);
            totalReport.SectionSumBuilding = sumReport.Sum(x => x.SectionSumBuilding);
            totalReport.SectionSumStop = sumReport.Sum(x => x.SectionSumStop);
            totalReport.SectionSumComplete = sumReport.Sum(x => x.SectionSumComplete);
            totalReport.SectionSumAcceptance = sumReport.Sum(x => x.SectionSumAcceptance);
            totalReport.DangerousProjectBuildingSum = sumReport.Sum(x => x.DangerousProjectBuildingSum);
            totalReport.RiskSourceBuildingSum = sumReport.Sum(x => x.RiskSourceBuildingSum);
            totalReport.SupervisionSum = sumReport.Sum(x => x.SupervisionSum);
            totalReport.HazardSum = sumReport.Sum(x => x.HazardSum);
            totalReport.ReplySum = sumReport.Sum(x => x.ReplySum);
            #endregion

            // 移除空行
            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                // Removal runs after the totals, so a removed row's values stay in the summary
                // rows. Each key produced exactly one row, so the lookup finds it.
                var emptyReport = reportDtoList.Where(r => r.CompanyName == dict.Key).FirstOrDefault();
                // SectionSum leaves out accepted sections. A unit with only 已验收 sections is
                // therefore removed, even though its acceptance count was already added into the
                // summary rows.
                if (emptyReport.SectionSum == 0)
                {
                    // The loop enumerates DictSubordinate rather than reportDtoList, so removing
                    // from the list here does not disturb the enumeration.
                    reportDtoList.Remove(emptyReport);
                }
            }

            List<Header> headerList = new List<Header>();
            // One header is produced for each DictSectionReport entry, in that dictionary's
            // enumeration order.
            foreach (var dict in WaterSupervisionConsts.DictSectionReport)
            {
                // The dictionary key becomes the header title, and the dictionary value is
                // converted to camel case for value.
                Header header = new Header
                {
                    title = dict.Key,
                    value = dict.Value.ToCamelCase() // 将值转换为驼峰命名
                };
                headerList.Add(header);
            }

            // The header list is built independently of the rows, so it is the same whether or not
            // any rows were removed.
            return (headerList, reportDtoList);
        }
    }
}
