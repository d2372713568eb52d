/*
 * Recomputes the display text and statistics stored on Section records and saves them.
 * RefreshAsync loads one section, fetches only the contacters, companies, projects, supervisions
 * and risk sources that it references, runs the update helpers on it, saves it and returns it as a
 * DTO. RefreshAllAsync does the same in bulk, using one query per related type across all chosen
 * sections and then one batch save. The helpers change the Section they are given in place and
 * read only the preloaded lists, so all lookups must be loaded before they run.
 */
using Sylavex.WaterSupervision.Sections.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using System.Net.Http;
using System.Text.Json;
using Sylavex.CommonService.EntityFrameworkCore;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.RiskSources;

namespace Sylavex.WaterSupervision.Sections;
public partial class SectionAppService : CrudAppService<
    Section,
    SectionDto,
    Guid,
    GetInputDto,
    CreateUpdateSectionDto,
    CreateUpdateSectionDto>, ISectionAppService
{ 
    /// <summary>
    /// For each of the owner, inspect, build and agent roles, the company step first sets the
    /// role's information field to the company's short name. The contacter step then rebuilds it as
    /// the first '/' segment plus "/name/mobile". For example, "ABC" with contacter Li, 138 gives
    /// "ABC/Li/138". Splitting on '/' keeps repeated refreshes from piling up old contacter
    /// segments. Ids that are null, Guid.Empty or not found in the lists leave the field unchanged.
    /// </summary>
    private Section UpdateInformations(Section item, List<Projects.Project> projectList,List<Companys.Company> companyList, List<Contacters.Contacter> contacterList) {
        if (item.OwnerCompanyID != null && item.OwnerCompanyID != Guid.Empty)
        {
            var Company = companyList.Where(x => x.Id == item.OwnerCompanyID).FirstOrDefault();
            if (Company != null) item.OwnerCompanyInformation = Company.CompanyNameShort;
        }          
        if (item.OwnerContacterID != null && item.OwnerContacterID != Guid.Empty)
        {
            var Contacter = contacterList.Where(x => x.Id == item.OwnerContacterID).FirstOrDefault();
            // If the field is still null, ?. yields null and the concatenation treats it as empty,
            // so the result starts with "/", as in "/Li/138".
            if (Contacter != null) item.OwnerCompanyInformation = item.OwnerCompanyInformation?.Split('/')[0] + "/" + Contacter.ContacterName + "/" + Contacter.ContacterMob;
        }
        if (item.InspectCompanyID != null && item.InspectCompanyID != Guid.Empty)
        {
            var Company = companyList.Where(x => x.Id == item.InspectCompanyID).FirstOrDefault();
            if (Company != null) item.InspectCompanyInformation = Company.CompanyNameShort;
        }
        if (item.InspectContacterID != null && item.InspectContacterID != Guid.Empty)
        {
            var Contacter = contacterList.Where(x => x.Id == item.InspectContacterID).FirstOrDefault();
            if (Contacter != null) item.InspectCompanyInformation = item.InspectCompanyInformation?.Split('/')[0] + "/" + Contacter.ContacterName + "/" + Contacter.ContacterMob;
        }
        if (item.BuildCompanyID != null && item.BuildCompanyID != Guid.Empty)
        {
            var Company = companyList.Where(x => x.Id == item.BuildCompanyID).FirstOrDefault();
            if (Company != null) item.BuildCompanyInformation = Company.CompanyNameShort;
        }
        if (item.BuildContacterID != null && item.BuildContacterID != Guid.Empty)
        {
            var Contacter = contacterList.Where(x => x.Id == item.BuildContacterID).FirstOrDefault();
            if (Contacter != null) item.BuildCompanyInformation = item.BuildCompanyInformation?.Split('/')[0] + "/" + Contacter.ContacterName + "/" + Contacter.ContacterMob;
        }
        if (item.AgentCompanyID != null && item.AgentCompanyID != Guid.Empty)
        {
            var Company = companyList.Where(x => x.Id == item.AgentCompanyID).FirstOrDefault();
            if (Company != null) item.AgentCompanyInformation = Company.CompanyNameShort;
        }
        if (item.AgentContacterID != null && item.AgentContacterID != Guid.Empty)
        {
            var Contacter = contacterList.Where(x => x.Id == item.AgentContacterID).FirstOrDefault();
            if (Contacter != null) item.AgentCompanyInformation = item.AgentCompanyInformation?.Split('/')[0] + "/" + Contacter.ContacterName + "/" + Contacter.ContacterMob;
        }
        return item;
    }

    /// <summary>
    /// Resolves the section's project, by ProjectID first and by ProjectNumber only when there is
    /// no ProjectID, then builds the full names. It returns null when neither key is set or the key
    /// matches no project in the list. Callers must handle that null.
    /// </summary>
    private Section UpdateSectionName(Section item, List<Projects.Project> projects)
    {
        Projects.Project project=null;
        if (!item.ProjectID.HasValue && item.ProjectNumber == null) return null;
        if(item.ProjectID.HasValue)
        {
            project = projects.FirstOrDefault(x => x.Id == item.ProjectID);
            if (project != null)
            {
                item.ProjectNameShort = project.ProjectNameShort;
            }
            else
            {
                return null;
            }
        }
        else if (item.ProjectNumber != null)
        {
            project = projects.FirstOrDefault(x => x.ProjectNumber == item.ProjectNumber);
            if (project != null)
            {
                // Fills in the missing ProjectID once a project is found by its number.
                item.ProjectID = project.Id;
                item.ProjectNameShort = project.ProjectNameShort;
            }
            else
            {
                return null;
            }
        }
        // project is non-null here because every unresolved path returned earlier. The names are
        // joined with no separator, for example "ProjectA" + "Lot1" gives "ProjectALot1".
        item.FullSectionName = project.ProjectName + item.SectionName;
        item.FullSectionNameShort = item.ProjectNameShort + item.SectionNameShort;
        return item;
    }

    /// <summary>
    /// Each lookup is filtered on the ids held by this one section, so the helpers only ever see
    /// rows related to it.
    /// </summary>
    public async Task<SectionDto> RefreshAsync(Guid id)
    {
        // Local switches that select which refresh steps run. Both are set to true.
        bool flagInformation = true;
        bool flagStatistics = true;
        var item = await _repository.GetAsync(id);
        var contacterList = await _contacterRepository.GetListAsync(x => x.Id == item.AgentContacterID || x.Id == item.BuildContacterID || x.Id == item.InspectContacterID || x.Id == item.OwnerContacterID);
        var companyList = await _companyRepository.GetListAsync(x => x.Id == item.AgentCompanyID || x.Id == item.BuildCompanyID || x.Id == item.InspectCompanyID || x.Id == item.OwnerCompanyID);
        var projectList = await _projectRepository.GetListAsync(x => x.Id == item.ProjectID);
        var supervisionList = await _supervisionRepository.GetListAsync(x=>x.SectionID==item.Id);
        var riskSourceList=await _riskSourceRepository.GetListAsync(x=>x.SectionID==item.Id);
        // For bid sections, sets the full names straight from the project before the helpers run.
        if (item.FlagBidSection && projectList.Any(x => x.Id == item.ProjectID))
        {
            var projectitem=projectList.FirstOrDefault(x => x.Id == item.ProjectID);
            item.FullSectionName = projectitem.ProjectName + item.SectionName;
            item.FullSectionNameShort = projectitem.ProjectNameShort + item.SectionNameShort;
        }

        if (flagStatistics)
            item=UpdateStatistics(item, supervisionList, riskSourceList);
        if (flagInformation)
        {
            item = UpdateInformations(item, projectList, companyList,contacterList);
            // When the project cannot be resolved, ?? item keeps the section instead of replacing
            // it with null.
            item = UpdateSectionName(item, projectList) ?? item;
        }
        // The section is saved before it is mapped, so the returned DTO matches what was
        // persisted.
        await _repository.UpdateAsync(item);
        var itemDto=ObjectMapper.Map<Section, SectionDto>(item);
        return itemDto;
    }

    public async Task<bool> RefreshAllAsync(bool flagBuild=true)
    {
        bool flagDebugInform = true;
        if (flagDebugInform)
        {
            List<Section> sectionList;
            // When flagBuild is true, only sections with the one listed status value are
            // refreshed. Otherwise every section is refreshed.
            if(flagBuild)
            {
                sectionList = await _repository.GetListAsync(x => x.SectionStatus == "在建");
            }
            else
            {
                sectionList = await _repository.GetListAsync();
            }
            // A single list gathers all four contacter ids from every section, then is reused for
            // company ids and then project ids. Duplicates and nulls in it only widen the Contains
            // filter.
            var ids = sectionList.Select(x => x.AgentContacterID).ToList();
            ids.AddRange(sectionList.Select(x => x.BuildContacterID));
            ids.AddRange(sectionList.Select(x => x.InspectContacterID));
            ids.AddRange(sectionList.Select(x => x.OwnerContacterID));
            var contacterList = await _contacterRepository.GetListAsync(x => ids.Contains(x.Id));
            ids = sectionList.Select(x => x.AgentCompanyID).ToList();
            ids.AddRange(sectionList.Select(x => x.BuildCompanyID));
            ids.AddRange(sectionList.Select(x => x.InspectCompanyID));
            ids.AddRange(sectionList.Select(x => x.OwnerCompanyID));
            var companyList = await _companyRepository.GetListAsync(x => ids.Contains(x.Id));
            ids = sectionList.Select(x => x.ProjectID).ToList();
            var projectList = await _projectRepository.GetListAsync(x => ids.Contains(x.Id));
            var sids = sectionList.Select(x => x.Id).ToList();
            var supervisionList = await _supervisionRepository.GetListAsync(x => sids.Contains(x.SectionID));
            var riskSourceList = await _riskSourceRepository.GetListAsync(x => sids.Contains(x.SectionID));
            // The loop changes each loaded entity in place, so the helpers' return values are not
            // needed. If UpdateSectionName returns null, the section is left unchanged apart from
            // earlier steps.
            foreach (var item in sectionList)
            {
                UpdateInformations(item, projectList, companyList, contacterList);
                UpdateStatistics(item, supervisionList, riskSourceList);
                UpdateSectionName(item, projectList);
            }
            // All changed sections are written in one batch call after the loop.
            await _repository.UpdateManyAsync(sectionList);

        }
        // Returns true whenever the refresh finishes. Failures come out as exceptions instead of
        // false.
        return true;
    }

    
}
