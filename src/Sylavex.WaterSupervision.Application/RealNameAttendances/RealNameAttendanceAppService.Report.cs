/*
 * Builds the real-name attendance report for one year, month and optional day. It fetches
 * in-construction sections through GetListTableAsync with a JSON filter, normalises each section's
 * owner company, then counts and averages the sections for each row of
 * WaterSupervisionConsts.DictSubordinate. Unit rows are summed into the "市管" and "区管" subtotal
 * rows, and those two form the "全市" total, before the rows are turned into ratios. The section
 * list is rewritten in place and is used both for grouping and for the optional detail output.
 * Headers and row shapes switch between a monthly layout and a warning layout depending on whether
 * a day is given.
 */
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RealNameAttendances
{
    public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>, IRealNameAttendanceAppService
    {
        /// <summary>
        /// A day of 0 selects the monthly layout and any other value selects the warning layout.
        /// flagDetail adds the per-section list and its Excel headers to the result. The scope
        /// string is "全市", "市管" or a single district short name.
        /// </summary>
        public async Task<object> GetRealNameExcelAsync(int month, int year, int day, string WaterManagementInformationShort, bool flagDetail)
        {
            var report = new ReportDictRealNameAttendanceDto();
            var reportList = new List<ReportDictRealNameAttendanceDto>();
            // Only the first page of at most 1000 sections is requested, so sections beyond that
            // count are not part of any row.
            var tableInput = new GetInputDto()
            {
                MaxResultCount = 1000,
                SkipCount = 0,
            };
            var selectTypes = new SelectTypesDto { Month = month, Year = year, Day = day, FlagAttendance = true, SectionStatus = new List<string> { "在建" } };
            // "全市" expands to the city marker plus every listed district, and "市管" expands to the
            // city marker alone. Any other value is passed through as a one-item list.
            if (WaterManagementInformationShort == "全市") selectTypes.WaterManagementInformationShort = new List<string> { "市", "福田", "罗湖", "南山", "盐田", "宝安", "龙岗", "龙华", "坪山", "光明", "大鹏", "深汕" };
            else if (WaterManagementInformationShort == "市管") selectTypes.WaterManagementInformationShort = new List<string> { "市" };
            else selectTypes.WaterManagementInformationShort = new List<string> { WaterManagementInformationShort };

            // The filter travels as a JSON string in SelectTypes, so GetListTableAsync has to read
            // the property names that SelectTypesDto serialises.
            tableInput.SelectTypes = JsonSerializer.Serialize(selectTypes);

            var attendances = await GetListTableAsync(tableInput).ConfigureAwait(false);
            var list = attendances.Items.ToList();

            foreach (var item in list)
            {
                var reportNumber = 0;
                // City-run sections are regrouped by owner company so they land on a row keyed by
                // that name. District sections only get a fallback owner here.
                if (item.WaterManagementInformationShort == "市")
                {
                    if (item.OwnerCompanyInformation == null) item.OwnerCompanyInformation = "市其它";
                    else
                    {
                        // Only the part before the first "/" is kept, so "A/B" becomes "A". If
                        // that name has no DictSubordinate number from 100 to 300 inclusive, it is
                        // mapped through DictCompany, and a name missing there falls back to
                        // "市其它".
                        item.OwnerCompanyInformation = item.OwnerCompanyInformation.Split("/")[0];
                        if (!WaterSupervisionConsts.DictSubordinate.TryGetValue(item.OwnerCompanyInformation, out reportNumber) || reportNumber < 100 || reportNumber > 300)
                            item.OwnerCompanyInformation = WaterSupervisionConsts.DictCompany.TryGetValue(item.OwnerCompanyInformation, out var v) ? v : "市其它";
                    }
                }
                else
                {
                    if (item.OwnerCompanyInformation == null) item.OwnerCompanyInformation = "区其它";
                }
            }

            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                report = new ReportDictRealNameAttendanceDto() { Month = month, Year = year };
                report.ReportNumber = dict.Value;
                report.CompanyName = dict.Key;
                var lists = new List<RealNameAttendanceTableDto>();
                // Rows numbered below 200 collect sections by owner company and the rest by owner
                // sector, so one section may match one row from each range.
                if (dict.Value < 200) lists = list.Where(x => x.OwnerCompanyInformation == dict.Key).ToList();
                else lists = list.Where(x => x.OwnerSectorInformation == dict.Key).ToList();
                report.SectionSumBuilding = lists.Count();
                foreach (var item in lists)
                {
                    if (!string.IsNullOrEmpty(item.ManagerUserName))
                    {
                        // ManagerInputRate, the pass rates and SectionPassRate are plain counts at
                        // this point. They become ratios only in the normalising loop further
                        // down.
                        report.ManagerInputRate++;
                        if (!string.IsNullOrEmpty(item.ManagerAttendanceSum))
                        {
                            var sum = 0;
                            // Each comma-separated entry counts as a number, and an entry with
                            // parentheses uses only the text between the first "(" and the first
                            // ")". For "3,5(4),x" the entries give 3, 4 and 0, because an
                            // unparsable entry adds nothing. The section therefore adds 7 / 3 ≈
                            // 2.33 to the running sum of averages.
                            var array = item.ManagerAttendanceSum.Split(",");
                            foreach (var i in array)
                            {
                                var v = i;
                                if (i.Contains('(') && i.Contains(')'))
                                {
                                    var startIndex = i.IndexOf('(') + 1;
                                    var endIndex = i.IndexOf(')');
                                    var length = endIndex - startIndex;
                                    v = i.Substring(startIndex, length);
                                }
                                var d = 0;
                                int.TryParse(v, out d);
                                sum = sum + d;
                            }
                            report.ManagerAttendanceAverage += 1.0 * sum / array.Length;
                        }
                    }
                    if (!string.IsNullOrEmpty(item.SupervisionUserName))
                    {
                        report.SupervisionInputRate++;
                        if (!string.IsNullOrEmpty(item.SupervisionAttendanceSum))
                        {
                            var sum = 0;
                            // Same parsing as the manager string, applied to the director
                            // attendance string.
                            var array = item.SupervisionAttendanceSum.Split(",");
                            foreach (var i in array)
                            {
                                var v = i;
                                if (i.Contains('(') && i.Contains(')'))
                                {
                                    var startIndex = i.IndexOf('(') + 1;
                                    var endIndex = i.IndexOf(')');
                                    var length = endIndex - startIndex;
                                    v = i.Substring(startIndex, length);
                                }
                                var d = 0;
                                int.TryParse(v, out d);
                                sum = sum + d;
                            }
                            report.SupervisionAttendanceAverage += 1.0 * sum / array.Length;
                        }
                    }
                    if (item.FlagManagerAttendance) report.ManagerPassRate++;
                    if (item.FlagSupervisionAttendance) report.SupervisionPassRate++;
                    if (item.FlagAttendance) report.SectionPassRate++;
                    // CalWarn is called once per matched section, together with the row being
                    // built. The Green to Red values on each row are carried into the subtotals
                    // below.
                    CalWarn(report, item);
                }
                reportList.Add(report);
            }
            // These three rows are found by name among the DictSubordinate rows, so those keys
            // must be present there. The steps below use the results directly.
            var cityReport = reportList.FirstOrDefault(x => x.CompanyName == "市管");
            var districtReport = reportList.FirstOrDefault(x => x.CompanyName == "区管");
            var totalReport = reportList.FirstOrDefault(x => x.CompanyName == "全市");
            foreach (var item in reportList)
            {
                // Rows numbered 101–199 add into the city subtotal and rows numbered 201–299 add
                // into the district subtotal. Any other number, including exactly 100, 200 or 300,
                // adds into this fresh object, which is then discarded.
                var tempReport = new ReportDictRealNameAttendanceDto();
                if (item.ReportNumber > 100 && item.ReportNumber < 200) tempReport = cityReport;
                if (item.ReportNumber > 200 && item.ReportNumber < 300) tempReport = districtReport;
                // Raw counts and sums are added here, before normalising. A subtotal's ratio is
                // therefore weighted by section count rather than being a mean of its rows'
                // ratios.
                tempReport.SectionSumBuilding += item.SectionSumBuilding;
                tempReport.ManagerInputRate += item.ManagerInputRate;
                tempReport.SupervisionInputRate += item.SupervisionInputRate;
                tempReport.ManagerAttendanceAverage += item.ManagerAttendanceAverage;
                tempReport.SupervisionAttendanceAverage += item.SupervisionAttendanceAverage;
                tempReport.ManagerPassRate += item.ManagerPassRate;
                tempReport.SupervisionPassRate += item.SupervisionPassRate;
                tempReport.SectionPassRate += item.SectionPassRate;
                tempReport.Green += item.Green;
                tempReport.Blue += item.Blue;
                tempReport.Yellow += item.Yellow;
                tempReport.Orange += item.Orange;
                tempReport.Red += item.Red;
            }
            var subtotalReports = new List<ReportDictRealNameAttendanceDto>();
            subtotalReports.Add(cityReport);
            subtotalReports.Add(districtReport);
            // The total row is overwritten rather than accumulated, so anything its own pass added
            // above is replaced by the sum of the two subtotals.
            totalReport.SectionSumBuilding = subtotalReports.Sum(x => x.SectionSumBuilding);
            totalReport.ManagerInputRate = subtotalReports.Sum(x => x.ManagerInputRate);
            totalReport.SupervisionInputRate = subtotalReports.Sum(x => x.SupervisionInputRate);
            totalReport.ManagerAttendanceAverage = subtotalReports.Sum(x => x.ManagerAttendanceAverage);
            totalReport.SupervisionAttendanceAverage = subtotalReports.Sum(x => x.SupervisionAttendanceAverage);
            totalReport.ManagerPassRate = subtotalReports.Sum(x => x.ManagerPassRate);
            totalReport.SupervisionPassRate = subtotalReports.Sum(x => x.SupervisionPassRate);
            totalReport.SectionPassRate = subtotalReports.Sum(x => x.SectionPassRate);
            totalReport.Green = subtotalReports.Sum(x => x.Green);
            totalReport.Blue = subtotalReports.Sum(x => x.Blue);
            totalReport.Yellow = subtotalReports.Sum(x => x.Yellow);
            totalReport.Orange = subtotalReports.Sum(x => x.Orange);
            totalReport.Red = subtotalReports.Sum(x => x.Red);
            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                var tempItem = reportList.FirstOrDefault(x => x.CompanyName == dict.Key);
                // Rows with no sections are dropped, which keeps the divisions below away from a
                // zero section count. Removing from reportList inside this loop is allowed because
                // the loop walks the dictionary, not the list.
                if (tempItem.SectionSumBuilding == 0) reportList.Remove(tempItem);
                else
                {
                    // Each count becomes a ratio truncated, not rounded, to three decimals. For
                    // example, 7 managers entered across 9 sections gives 7 / 9 = 0.7777…, times
                    // 1000 is 777.7, cast to 777, so the result is 0.777. The attendance averages
                    // are truncated to one decimal the same way. Their divisor is every section on
                    // the row, including sections with no attendance string.
                    tempItem.ManagerInputRate = Convert.ToDouble((int)(tempItem.ManagerInputRate / tempItem.SectionSumBuilding * 1000)) / 1000.0;
                    tempItem.ManagerAttendanceAverage = Convert.ToDouble((int)(tempItem.ManagerAttendanceAverage / tempItem.SectionSumBuilding * 10)) / 10.0;
                    tempItem.ManagerPassRate = Convert.ToDouble((int)(tempItem.ManagerPassRate / tempItem.SectionSumBuilding * 1000)) / 1000.0;
                    tempItem.SupervisionInputRate = Convert.ToDouble((int)(tempItem.SupervisionInputRate / tempItem.SectionSumBuilding * 1000)) / 1000.0;
                    tempItem.SupervisionAttendanceAverage = Convert.ToDouble((int)(tempItem.SupervisionAttendanceAverage / tempItem.SectionSumBuilding * 10)) / 10.0;
                    tempItem.SupervisionPassRate = Convert.ToDouble((int)(tempItem.SupervisionPassRate / tempItem.SectionSumBuilding * 1000)) / 1000.0;
                    tempItem.SectionPassRate = Convert.ToDouble((int)(tempItem.SectionPassRate / tempItem.SectionSumBuilding * 1000)) / 1000.0;
                }
            }

            // A row already dropped for having no sections is looked up as null here. List.Remove
            // then just returns false.
            if (WaterManagementInformationShort != "全市")
            {
                // 如果不是全市，则不需要全市这一行
                var tempItem = reportList.FirstOrDefault(x => x.CompanyName == "全市");
                reportList.Remove(tempItem);

                tempItem = reportList.FirstOrDefault(x => x.CompanyName == "区管");
                reportList.Remove(tempItem);

                // A single-district scope keeps neither subtotal nor total row, so only the
                // per-unit rows that still have sections remain.
                if (WaterManagementInformationShort != "市管")
                {
                    // 如果不是市管，则不需要市管这一行
                    tempItem = reportList.FirstOrDefault(x => x.CompanyName == "市管");
                    reportList.Remove(tempItem);
                }
            }

            var headers = new List<Header>();
            // Report header titles come from the dictionary keys. Each value is camel-cased to
            // serve as the column's field key.
            if (day == 0)
            {
                foreach (var item in WaterSupervisionConsts.DictRealNameAttendanceReport)
                {
                    var header = new Header();
                    header.title = item.Key;
                    header.value = item.Value.ToCamelCase();
                    headers.Add(header);
                }
            }
            else
            {
                foreach (var item in WaterSupervisionConsts.DictRealNameAttendanceWarnReport)
                {
                    var header = new Header();
                    header.title = item.Key;
                    header.value = item.Value.ToCamelCase();
                    headers.Add(header);
                }
            }

            var excelheaders = new List<Header>() { new Header(){  title = "项目编号", value = "projectNumber" },
                     new Header(){  title = "标段编号", value = "sectionNumber" },
                     new Header(){  title = "项目(标段)简称", value = "fullSectionNameShort" },
                     new Header(){  title = "标段状态", value = "sectionStatus" },
                     new Header(){  title = "主管部门信息", value = "waterManagementInformationShort" },
                     new Header(){  title = "年", value = "year" },
                     new Header(){  title = "月", value = "month" },
                     new Header(){  title = "项目经理", value = "managerUserName" },
                     new Header(){  title = "经理考勤数", value = "managerAttendanceSum" },
                     new Header(){  title = "经理考勤", value = "flagManagerAttendance" },
                     new Header(){  title = "项目总监", value = "supervisionUserName" },
                     new Header(){  title = "总监考勤数", value = "supervisionAttendanceSum" },
                     new Header(){  title = "总监考勤", value = "flagSupervisionAttendance" },
                     new Header(){  title = "项目考勤", value = "flagAttendance" } };

            // When a day is given, the three pass-flag columns are swapped for warnManager,
            // warnSupervision and warnProject. The other eleven columns stay the same.
            if (day != 0) excelheaders = new List<Header>() { new Header(){  title = "项目编号", value = "projectNumber" },
                     new Header(){  title = "标段编号", value = "sectionNumber" },
                     new Header(){  title = "项目(标段)简称", value = "fullSectionNameShort" },
                     new Header(){  title = "标段状态", value = "sectionStatus" },
                     new Header(){  title = "主管部门信息", value = "waterManagementInformationShort" },
                     new Header(){  title = "年", value = "year" },
                     new Header(){  title = "月", value = "month" },
                     new Header(){  title = "项目经理", value = "managerUserName" },
                     new Header(){  title = "经理考勤数", value = "managerAttendanceSum" },
                     new Header(){  title = "经理考勤", value = "warnManager" },
                     new Header(){  title = "项目总监", value = "supervisionUserName" },
                     new Header(){  title = "总监考勤数", value = "supervisionAttendanceSum" },
                     new Header(){  title = "总监考勤", value = "warnSupervision" },
                     new Header(){  title = "项目考勤", value = "warnProject" } };

            // The per-section list is mapped after the owner-company rewrite, so the detail output
            // shows the normalised names. Both report shapes are mapped from the same rows, but
            // only one of them is returned.
            var listAgent = ObjectMapper.Map<List<RealNameAttendanceTableDto>, List<RealNameAttendanceTableAgentDto>>(list);
            var reportlistAgent = ObjectMapper.Map<List<ReportDictRealNameAttendanceDto>, List<ReportDictRealNameAttendanceAgentDto>>(reportList);
            var reportlistWarnAgent = ObjectMapper.Map<List<ReportDictRealNameAttendanceDto>, List<ReportDictRealNameAttendanceWarnDto>>(reportList);

            // The result is an anonymous object with headers and reportlist, plus list and
            // excelheaders when flagDetail is set. The day value again picks the monthly or the
            // warning row shape.
            if (flagDetail && day == 0) return new { headers, reportlist = reportlistAgent, list = listAgent, excelheaders };
            else if (flagDetail) return new { headers, reportlist = reportlistWarnAgent, list = listAgent, excelheaders };
            else
            {
                if (day == 0) return new { headers, reportlist = reportlistAgent };
                else return new { headers, reportlist = reportlistWarnAgent };
            }
        }
    }
}
