/*
 * Updates a section by first deleting every contacter, company, project, supervision and risk
 * source whose SectionId equals the id, then passing the input's scalar fields and collections to
 * the entity's Update method. After that it persists the section, flushes the unit of work and
 * returns a freshly read DTO. The deletions must come before Update and the save must come before
 * the final read.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections.Dtos;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.RiskSources;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Sections
{
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>,
        ISectionAppService
    {

        /// <summary>
        /// Overrides the CRUD base update, so the base class's default mapping-based update is not
        /// used for sections.
        /// </summary>
        public async override Task<SectionDto> UpdateAsync(Guid id, CreateUpdateSectionDto input)
        {
            // The section is loaded first, so an unknown id stops the call before any related row
            // is deleted.
            var section=await GetEntityByIdAsync(id);

            // Rows are matched only by SectionId; if there are none, the list is empty and the
            // delete call removes nothing.
            List<Contacter> contacters=await _contacterRepository.GetListAsync(x => x.SectionId == id);

            await _contacterRepository.DeleteAllAsync(contacters);

            List<Company> companies = await _companyRepository.GetListAsync(x => x.SectionId == id);

            await _companyRepository.DeleteAllAsync(companies);

            List<Project> projects = await _projectRepository.GetListAsync(x => x.SectionId == id);

            await _projectRepository.DeleteAllAsync(projects);

            List<Supervision> supervisions = await _supervisionRepository.GetListAsync(x => x.SectionId == id);

            await _supervisionRepository.DeleteAllAsync(supervisions);

            List<RiskSource> riskSources = await _riskSourceRepository.GetListAsync(x => x.SectionId == id);

            await _riskSourceRepository.DeleteAllAsync(riskSources);

            // By this point the rows previously linked to the section have already been deleted,
            // before the input's Contacters, Companys, Projects, Supervisions and RiskSources
            // lists are handed over.
            section.Update(input.ProjectId,input.Name,input.Code,input.SectorId,input.SiteAbbreviatedName,input.SiteNature,input.SiteType,
                input.FullTime,input.WorkPoint,input.WorkQuery,input.Membercount,input.Date,input.EstimatedAmount,
                input.WorkFinishedAmount,input.WorkImportAmount,input.WorkImportRatio,input.OutPutAmount,input.SafetyCount,
                input.SafetyImportAmount, input.SafetyImportRatio, input.SafetyOutputAmount, input.SafetyMoneyUse,
                input.SecurityCount, input.SecurityImportAmount, input.SecurityImportRatio, input.SecurityOutPutAmount,
                input.SecurityMoneyUse, input.ScheduleManageCount, input.ScheduleImportAmount, input.ScheduleImportRatio,
                input.ScheduleOutPutAmount, input.ScheduleMoneyUse, input.QualityCount, input.QualityImportAmount,
                input.QualityImportRatio, input.QualityOutPutAmount, input.QualityMoneyUse, 
                input.Contacters, input.Companys, input.Projects, input.Supervisions,input.RiskSources);

            await _sectionRepository.UpdateAsync(section);

            // Flushing here makes the pending deletions and the update visible to the read that
            // follows.
            await CurrentUnitOfWork.SaveChangesAsync();

            // The result comes from reading the section again by id, not from mapping the
            // in-memory entity.
            return await base.GetAsync(id);
        }
    }
}
