/*
 * Builds a supervision summary report of construction sections by owning organisation over a
 * creation-time window. Sections are loaded and mapped to DTOs, and each city-managed section's
 * owner is normalised to a key of DictSubordinate, DictCompany or a "市其它" fallback. One
 * ReportSectionDto per DictSubordinate entry is then filled with project and section counts and
 * summed figures. These rows are rolled into the "市管", "区管" and "全市" rows, and rows with no
 * counted sections are dropped. The result pairs column headers from DictSectionReport with the
 * remaining rows.
 */
using Sylavex.WaterSupervision.Sections.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Sections;
using static Sylavex.WaterSupervision.WaterSupervisionConsts;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Web;
using System.Collections.Concurrent;

namespace Sylavex.WaterSupervision.Sections;

/// <summary>
/// 标段
/// </summary>
public partial class SectionAppService : CrudAppService<Section,
    SectionDto, Guid,
    GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>,
    ISectionAppService
{
    /// <summary>
    /// Returns an anonymous object whose title holds the column headers and whose child holds the
    /// report rows; either bound left null is replaced, so a call with no arguments covers
    /// everything from a fixed start date up to the current local time.
    /// </summary>
    public async Task<object> GetClassificationsAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        if (startDate == null) 
        {
            startDate= new DateTime(2022,6,1);
        }
        if (endDate == null)
        {
            endDate = DateTime.Now;
        }
        var reportDtos = new List<Sylavex.WaterSupervision.ReportSectionDto>();
        ReportSectionDto report = new ReportSectionDto();
        // Both bounds are inclusive; the whole window is loaded into memory, and every later count
        // works on this list.
        var items = (await _repository.GetListAsync(x => x.CreationTime >= startDate && x.CreationTime <= endDate)).ToList();
        var itemDtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(items);
        foreach ( var section in itemDtos)
        {
            // Stays 0 when the owner is not a DictSubordinate key, which falls below 100 and sends
            // the owner to the DictCompany lookup.
            int number = 0;
            // Only "市" sections get owner normalisation; all other sections keep their owner text
            // and are later matched by WaterManagementInformationShort.
            if (section.WaterManagementInformationShort == "市")
            {
                if (section.OwnerCompanyInformation == null) { section.OwnerCompanyInformation = "市其它"; continue; }
                // Keeps only the text before the first "/", so "A/B" becomes "A"; a string with no
                // "/" is kept whole.
                section.OwnerCompanyInformation = section.OwnerCompanyInformation.Split("/")[0];
                WaterSupervisionConsts.DictSubordinate.TryGetValue(section.OwnerCompanyInformation, out number);
                // Owners mapped into 100–300 are kept as they are; any other owner is replaced by
                // its DictCompany value, or by "市其它" when DictCompany has no entry. For example,
                // an owner mapped to 150 stays, while an unknown owner yields 0 and is replaced.
                if (number < 100 || number > 300) { 
                    string inform;
                    if (!WaterSupervisionConsts.DictCompany.TryGetValue(section.OwnerCompanyInformation, out inform)) inform="市其它";
                    section.OwnerCompanyInformation = inform;
                }
            }
            else 
            {
                if (section.OwnerCompanyInformation == null) section.OwnerCompanyInformation = "区其它";
            } 
        }
        
        // Accepted ("已验收") sections are left out, so project counts cover unaccepted work only;
        // grouping by project, management level and owner, then taking distinct ProjectNumber
        // below, counts each project once per row.
        var resultProject = itemDtos.Where(section => section.SectionStatus !="已验收") .GroupBy(section => new { section.ProjectNumber, section.WaterManagementInformationShort, section.OwnerCompanyInformation })
                            .Select(g => new { g.Key.ProjectNumber, g.Key.WaterManagementInformationShort, g.Key.OwnerCompanyInformation });
        foreach (var dict in WaterSupervisionConsts.DictSubordinate)
        {
            report = new ReportSectionDto();
            report.ReportNumber = dict.Value;
            report.CompanyName = dict.Key; 
            // Rows numbered under 200 are matched against the normalised owner of "市" sections;
            // other rows are matched by WaterManagementInformationShort against the row's name.
            if (dict.Value < 200)
            {
                report.ProjectSum = resultProject.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Select(x => x.ProjectNumber).Distinct().Count(); 
                report.SectionSumBuilding=itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName&& x.SectionStatus=="在建").Count();
                report.SectionSumStop= itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "长期停工").Count();
                report.SectionSumComplete = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "已完工").Count();
                report.SectionSumAcceptance = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName && x.SectionStatus == "已验收").Count();
                // SectionSum adds the in-construction, long-stopped and completed counts only;
                // accepted sections are counted separately and left out of it.
                report.SectionSum = report.SectionSumBuilding + report.SectionSumStop + report.SectionSumComplete;
                // These sums cover every status, accepted sections included, unlike SectionSum.
                report.DangerousProjectBuildingSum = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Sum(x => x.DangerousProjectBuildingSum);
                report.RiskSourceBuildingSum = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Sum(x => x.RiskSourceBuildingSum);
                report.SupervisionSum = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Sum(x => x.SupervisionSum);
                report.HazardSum = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Sum(x => x.HazardSum);
                report.ReplySum = itemDtos.Where(x => x.WaterManagementInformationShort == "市" && x.OwnerCompanyInformation == report.CompanyName).Sum(x => x.ReplySum);
            }
            else 
            {
                report.ProjectSum = resultProject.Where(x => x.WaterManagementInformationShort == report.CompanyName).Select(x => x.ProjectNumber).Distinct().Count();
                report.SectionSumBuilding = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "在建").Count();
                report.SectionSumStop = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "长期停工").Count();
                report.SectionSumComplete = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "已完工").Count();
                report.SectionSumAcceptance = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName && x.SectionStatus == "已验收").Count();
                report.SectionSum = report.SectionSumBuilding + report.SectionSumStop + report.SectionSumComplete;
                report.DangerousProjectBuildingSum = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName).Sum(x => x.DangerousProjectBuildingSum);
                report.RiskSourceBuildingSum = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName).Sum(x => x.RiskSourceBuildingSum);
                report.SupervisionSum = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName).Sum(x => x.SupervisionSum);
                report.HazardSum = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName).Sum(x => x.HazardSum);
                report.ReplySum = itemDtos.Where(x => x.WaterManagementInformationShort == report.CompanyName).Sum(x => x.ReplySum);
            }
            reportDtos.Add(report);
        }
        // The three total rows are found by name among the rows just built, so they must be
        // DictSubordinate keys.
        var reportTown = reportDtos.Where(x => x.CompanyName == "市管").FirstOrDefault();  
        var reportDistrict = reportDtos.Where(x => x.CompanyName == "区管").FirstOrDefault(); 
        var selectAll = reportDtos.Where(x => x.CompanyName == "全市").FirstOrDefault();
        foreach (var dto in reportDtos)
        {
            var select= new ReportSectionDto();
            // Rows numbered 101–199 add into the "市管" row and 201–299 into the "区管" row; other
            // rows add into a throwaway object, so their figures reach no total.
            if (dto.ReportNumber>100&&dto.ReportNumber<200) select = reportTown;
            if (dto.ReportNumber > 200 && dto.ReportNumber < 300) select = reportDistrict;
            select.ProjectSum = select.ProjectSum + dto.ProjectSum;
            select.SectionSum = select.SectionSum + dto.SectionSum;
            select.SectionSumBuilding = select.SectionSumBuilding + dto.SectionSumBuilding; 
            select.SectionSumStop = select.SectionSumStop + dto.SectionSumStop;
            select.SectionSumComplete = select.SectionSumComplete + dto.SectionSumComplete;
            select.SectionSumAcceptance = select.SectionSumAcceptance + dto.SectionSumAcceptance;
            select.DangerousProjectBuildingSum = select.DangerousProjectBuildingSum + dto.DangerousProjectBuildingSum;
            select.RiskSourceBuildingSum = select.RiskSourceBuildingSum + dto.RiskSourceBuildingSum;
            select.SupervisionSum = select.SupervisionSum + dto.SupervisionSum;
            select.HazardSum = select.HazardSum + dto.HazardSum;
            select.ReplySum = select.ReplySum + dto.ReplySum;
        } 
        // The "全市" row is the sum of the two group totals, so it depends on the loop above having
        // finished.
        var tempList = new List<ReportSectionDto>() ;
        tempList.Add(reportTown);
        tempList.Add(reportDistrict); 
        selectAll.ProjectSum = tempList.Sum(x=> x.ProjectSum);
        selectAll.SectionSum = tempList.Sum(x => x.SectionSum);
        selectAll.SectionSumBuilding = tempList.Sum(x => x.SectionSumBuilding);
        selectAll.SectionSumStop = tempList.Sum(x => x.SectionSumStop);
        selectAll.SectionSumComplete = tempList.Sum(x => x.SectionSumComplete);
        selectAll.SectionSumAcceptance = tempList.Sum(x => x.SectionSumAcceptance);
        selectAll.DangerousProjectBuildingSum = tempList.Sum(x => x.DangerousProjectBuildingSum);
        selectAll.RiskSourceBuildingSum = tempList.Sum(x => x.RiskSourceBuildingSum);
        selectAll.SupervisionSum = tempList.Sum(x => x.SupervisionSum);
        selectAll.HazardSum = tempList.Sum(x => x.HazardSum);
        selectAll.ReplySum = tempList.Sum(x => x.ReplySum);

        // Each key was added once as a row, so the lookup finds it unless an earlier pass removed
        // that same row.
        foreach (var dict in WaterSupervisionConsts.DictSubordinate)
         {
              var dto = reportDtos.Where(x => x.CompanyName == dict.Key).FirstOrDefault();
                // Rows with no counted sections are dropped, total rows included, even when they
                // still hold accepted sections or summed figures.
                if (dto.SectionSum == 0) reportDtos.Remove(dto);
         }
        var headers = new List<Header>();
         // One header per DictSectionReport entry, in dictionary order; a null key becomes an
         // empty title, and the value is passed through ToCamelCase.
         foreach (var dict in WaterSupervisionConsts.DictSectionReport)
        {
            var header = new Header();
            header.title=dict.Key==null? "": dict.Key;
            header.value= dict.Value.ToCamelCase();
            headers.Add(header);
         }


        return new {title=headers,child = reportDtos}; 
    }
     

}
