/*
 * Builds project statistics and a paged project table for the project service. ConsultStatistics
 * loads projects created in a date window and turns each project's owner company into a report key
 * through DictSubordinate and DictCompany. It then counts projects by status and classification
 * for each DictSubordinate entry. Next it adds rows numbered strictly between 100 and 200 into the
 * 市管 row and rows strictly between 200 and 300 into the 区管 row, and sums those two into the 全市
 * row. GetProjectTable filters projects, left-joins build units and districts, pages the distinct
 * projects, then fills display fields with one follow-up query per row.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using Sylavex.WaterSupervision.Projects.Dtos;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using System.Web;
using Volo.Abp.Identity;
using static Sylavex.WaterSupervision.WaterSupervisionConsts;

namespace Sylavex.WaterSupervision.Projects
{
    public partial class ProjectAppService :
        CrudAppService<
            Project, //The project entity
            ProjectDto, //Used to show projects
            Guid, //Primary key of the project entity
            GetInputDto, //Used for paging/sorting
            CreateUpdateProjectDto, //Used to create the project
            CreateUpdateProjectDto>,
        IProjectAppService
    {
        #region 统计
        /// <summary>
        /// 统计
        /// </summary>
        public async Task<object> ConsultStatistics(DateTime? startDate, DateTime? endDate)
        {
            //开始时间默认给2022年6月1号
            if (startDate == null) startDate = (new DateTime(2022, 6, 1));
            //结束时间给当前时间
            if (endDate == null) endDate = DateTime.Now;

            List<Project> projectDatas;
            ReportProjectDto report = new ReportProjectDto();
            List<ReportProjectDto> listReport = new List<ReportProjectDto>();
            // Both date bounds are inclusive, so a project created exactly at startDate or endDate
            // is counted.
            projectDatas = await _repository.GetListAsync(x => x.CreationTime >= startDate && x.CreationTime <= endDate);
            // Mapping to DTOs means the owner-company rewrites below change only the DTO list,
            // which every later count reads.
            var projectDto = ObjectMapper.Map<List<Project>, List<ProjectDto>>(projectDatas);
            foreach (var item in projectDto)
            {
                // number stays 0 when the key is absent from DictSubordinate, and the range test
                // below treats 0 as outside 100–300.
                int number = 0;
                // Only projects marked "市" get their owner company remapped; other projects keep
                // it as is unless it is null.
                if (item.WaterManagementInformationShort == "市")
                {
                    if (item.OwnerCompanyInformation == null) item.OwnerCompanyInformation = "市其它";
                    else
                    {
                        // Keeps the text before the first '/', so "A/B" becomes "A"; a value
                        // without '/' stays whole.
                        item.OwnerCompanyInformation = item.OwnerCompanyInformation.Split('/')[0];
                        WaterSupervisionConsts.DictSubordinate.TryGetValue(item.OwnerCompanyInformation, out number);
                        // Keys whose DictSubordinate number lies in 100–300 are already report
                        // keys and stay unchanged. All others, including unknown keys with number
                        // 0, are translated through DictCompany, falling back to "市其它".
                        if (number < 100 || number > 300)
                        {
                            if (!WaterSupervisionConsts.DictCompany.TryGetValue(item.OwnerCompanyInformation, out string companyName))
                            {
                                companyName = "市其它";
                            }
                            item.OwnerCompanyInformation = companyName;
                        }
                    }
                }
                else if (item.OwnerCompanyInformation == null) item.OwnerCompanyInformation = "区其它";
            }
            // One report row is built per DictSubordinate entry, and ReportNumber keeps the
            // entry's number so the rollup below can choose a target row.
            foreach (var item in WaterSupervisionConsts.DictSubordinate)
            {
                report = new ReportProjectDto();
                report.ReportNumber = item.Value;
                report.CompanyName = item.Key;
                // Entries numbered below 200 match projects by the normalised
                // OwnerCompanyInformation; all other entries match by PrincipalInformation.
                if (item.Value < 200)
                {
                    // Status codes are compared as exact strings, and each count rescans the whole
                    // projectDto list.
                    report.ProjectSumBuilding = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004001")).Count();
                    report.ProjectSumStop = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004002")).Count();
                    report.ProjectSumComplete = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004003")).Count();
                    report.ProjectSumAcceptance = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004004")).Count();
                    report.ProjectSumBuildingWater = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004001") && (x.ProjectClassificationStandardCode == "002002")).Count();
                    report.ProjectSumStopWater = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004002") && (x.ProjectClassificationStandardCode == "002002")).Count();
                    report.ProjectSumCompleteWater = projectDto.Where(x => (x.OwnerCompanyInformation == item.Key) && (x.ProjectStatusCode == "0004003") && (x.ProjectClassificationStandardCode == "002002")).Count();
                }
                else
                {
                    report.ProjectSumBuilding = projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004001")).Count();
                    report.ProjectSumStop = projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004002")).Count();
                    report.ProjectSumComplete = projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004003")).Count();
                    report.ProjectSumAcceptance = projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004004")).Count();
                    // Here each Water field is the status count minus the 002002 count. For
                    // example, 5 building projects of which 2 are 002002 give
                    // ProjectSumBuildingWater 3, whereas the branch above counts the 002002
                    // projects themselves.
                    report.ProjectSumBuildingWater = report.ProjectSumBuilding - projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004001") && (x.ProjectClassificationStandardCode == "002002")).Count();
                    report.ProjectSumStopWater = report.ProjectSumStop - projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004002") && (x.ProjectClassificationStandardCode == "002002")).Count();
                    report.ProjectSumCompleteWater = report.ProjectSumComplete - projectDto.Where(x => (x.PrincipalInformation == item.Key) && (x.ProjectStatusCode == "0004003") && (x.ProjectClassificationStandardCode == "002002")).Count();
                }


                // ProjectSum leaves out acceptance projects: building 3, stop 1, complete 2 and
                // acceptance 4 give ProjectSum 6.
                report.ProjectSum = report.ProjectSumBuilding + report.ProjectSumStop + report.ProjectSumComplete;//在管项目
                report.ProjectSumWater = report.ProjectSumBuildingWater + report.ProjectSumStopWater + report.ProjectSumCompleteWater;//在管水务项目
                listReport.Add(report);
            }
            // These three rows are looked up by name among the rows just built, and the code below
            // uses them without a null check.
            var cityReport = listReport.Where(x => x.CompanyName == "市管").FirstOrDefault();
            var district = listReport.Where(x => x.CompanyName == "区管").FirstOrDefault();
            var city = listReport.Where(x => x.CompanyName == "全市").FirstOrDefault();
            foreach (var item in listReport)
            {
                ReportProjectDto dto = new ReportProjectDto();
                // A row numbered between 100 and 200 adds into cityReport, and one between 200 and
                // 300 adds into district. A row at exactly 100, 200 or 300, or outside that span,
                // adds into a fresh object that is not kept.
                if (item.ReportNumber > 100 && item.ReportNumber < 200) dto = cityReport;
                if (item.ReportNumber > 200 && item.ReportNumber < 300) dto = district;
                // cityReport and district already hold their own counts from the loop above, so
                // these additions accumulate on top of them.
                dto.ProjectSum += item.ProjectSum;
                dto.ProjectSumBuilding += item.ProjectSumBuilding;
                dto.ProjectSumStop += item.ProjectSumStop;
                dto.ProjectSumComplete += item.ProjectSumComplete;
                dto.ProjectSumAcceptance += item.ProjectSumAcceptance;
                dto.ProjectSumWater += item.ProjectSumWater;
                dto.ProjectSumBuildingWater += item.ProjectSumBuildingWater;
                dto.ProjectSumStopWater += item.ProjectSumStopWater;
                dto.ProjectSumCompleteWater += item.ProjectSumCompleteWater;
            }
            List<ReportProjectDto> listReport1 = new();
            listReport1.Add(cityReport);
            listReport1.Add(district);
            // The 全市 row's counts are overwritten with the sum of the two rollup rows, replacing
            // what its own pass computed; for example, ProjectSum 10 and 7 give 17.
            city.ProjectSum = listReport1.Sum(x => x.ProjectSum);
            city.ProjectSumBuilding = listReport1.Sum(x => x.ProjectSumBuilding);
            city.ProjectSumStop = listReport1.Sum(x => x.ProjectSumStop);
            city.ProjectSumComplete = listReport1.Sum(x => x.ProjectSumComplete);
            city.ProjectSumAcceptance = listReport1.Sum(x => x.ProjectSumAcceptance);
            city.ProjectSumWater = listReport1.Sum(x => x.ProjectSumWater);
            city.ProjectSumBuildingWater = listReport1.Sum(x => x.ProjectSumBuildingWater);
            city.ProjectSumStopWater = listReport1.Sum(x => x.ProjectSumStopWater);
            city.ProjectSumCompleteWater = listReport1.Sum(x => x.ProjectSumCompleteWater);
            // Rows with ProjectSum 0 are dropped, including a row whose only projects are in
            // acceptance. Enumerating the dictionary rather than listReport lets Remove run
            // without altering the collection being looped over.
            foreach (var item in WaterSupervisionConsts.DictSubordinate)
            {
                var subordinateReport = listReport.Where(x => x.CompanyName == item.Key).FirstOrDefault();
                if (subordinateReport.ProjectSum == 0) listReport.Remove(subordinateReport);
            }
            // Each header takes the DictProjectReport key as its title and the value in camel
            // case, so "ProjectSum" would become "projectSum".
            var headerList = new List<Header>();
            foreach (var item in WaterSupervisionConsts.DictProjectReport)
            {
                Header header = new Header();
                header.title = item.Key;
                header.value = item.Value.ToCamelCase();
                headerList.Add(header);
            }
            // Returns an anonymous object holding the header list and the remaining report rows.
            return new
            {
                header = headerList,
                content = listReport,
            };
        }
        #endregion
        #region 项目列表
        public async Task<PagedResultDto<ProjectTableDto>> GetProjectTable(GetInputDto input)
        {
            var querable = await _repository.GetQueryableAsync();
            var typeQuerable = await _typeRepository.GetQueryableAsync();

            // Acts as an inner join: projects with no type row whose EquipmentTypeCode equals
            // their status are excluded. A status that matches several type rows repeats the
            // project, and Distinct below removes the repeats.
            var query = from primaryTable in querable
                        from typeTable in typeQuerable
                        where primaryTable.ProjectStatusCode == typeTable.EquipmentTypeCode
                        select new { primaryTable = primaryTable, typeTable = typeTable };
            // Without a Type, only projects whose status equals the enum name 施工中, as produced by
            // ToString, are kept.
            if (input.Type == null)
            {
                query = query.Where(a => a.primaryTable.ProjectStatusCode == EnumProjectBusinessState.施工中.ToString());
            }
            else
            {
                query = query.Where(a => a.primaryTable.ProjectStatusCode == input.Type);
            }

            //选择条件
            var queryableSelect = query.Select(s => s.primaryTable).WhereIf(
                    !input.Filter.IsNullOrWhiteSpace(),
                    card =>
                        card.Name.Contains(input.Filter ?? "") ||
                        card.Address.Contains(input.Filter ?? "") ||
                        card.District.Contains(input.Filter ?? "") ||
                        card.OwnerCompanyInformation.Contains(input.Filter ?? "") ||
                        card.PrincipalInformation.Contains(input.Filter ?? "")
                    )
                .WhereIf(!input.StartDate.IsNullOrWhiteSpace(), card => card.StartDate >= DateTime.Parse(input.StartDate))
                .WhereIf(!input.EndDate.IsNullOrWhiteSpace(), card => card.EndDate <= DateTime.Parse(input.EndDate));

            #region 项目地区,建设单位

            // Left joins keep projects that have no build unit or no district row; a project with
            // several build units appears once per unit.
            var queryableSelect2 = from t1 in queryableSelect
                                   join t2 in await _buildUnitRepository.GetQueryableAsync() on t1.Id equals t2.ProjectId into tempTable2
                                   from t2 in tempTable2.DefaultIfEmpty()
                                   join t3 in await _countryRepository.GetQueryableAsync() on t1.DistrictCode equals t3.Code into tempTable3
                                   from t3 in tempTable3.DefaultIfEmpty()
                                   select new { t1, t2, t3 };
            // The District filter compares the joined district row's Parent, not the project's own
            // DistrictCode.
            queryableSelect2 = queryableSelect2.WhereIf(input.District != null, a => a.t3.Parent == input.District);

            #endregion

            // The count and the page both use distinct projects, so extra join rows do not inflate
            // the total or repeat items.
            var totalCount = queryableSelect2.Select(a => a.t1).Distinct().Count();
            var items = ObjectMapper.Map<List<Project>, List<ProjectTableDto>>
                (queryableSelect2.Select(a => a.t1).Distinct().PageBy(input).ToList());
            // Each lookup in this loop re-queries queryableSelect2, so every page item issues
            // several separate queries.
            foreach (var item in items)
            {
                //项目地区
                if (queryableSelect2.Select(a => a.t3).Distinct().Where(a => a.Code == item.DistrictCode).Any())
                {
                    // ProjectDistrict is the district name with the project's Address appended
                    // directly, so name "X" and address "Y" give "XY".
                    item.ProjectDistrict = queryableSelect2.Select(a => a.t3).Distinct().Where(a => a.Code == item.DistrictCode).FirstOrDefault().Name
                        + queryableSelect2.Select(a => a.t1).Distinct().Where(a => a.Id == item.Id).FirstOrDefault().Address;
                }
                //建设单位
                if (queryableSelect2.Select(a => a.t2).Where(a => a.ProjectId == item.Id).Any())
                {
                    // When a project has several build units, the first one the query returns
                    // supplies the name.
                    item.ProjectBuildUnit = queryableSelect2.Select(a => a.t2).Where(a => a.ProjectId == item.Id).FirstOrDefault().UnitName;
                }

                //业委单位
                item.OwnerCompanyInformation = queryableSelect2.Select(a => a.t1)
                    .Distinct().Where(a => a.Id == item.Id).FirstOrDefault().OwnerCompanyInformation;
                //运营单位
                item.TrusteeshipInformation = item.TrusteeshipInformation == null ? "-" : item.TrusteeshipInformation;
            }
            // totalCount covers all matching distinct projects, while items holds only the current
            // page.
            return new PagedResultDto<ProjectTableDto>(
                totalCount,
                items
            );
        }
        #endregion
    }
}
