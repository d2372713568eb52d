/*
 * Saves edits to a section and refreshes the values it derives from related records. It checks the
 * update policy, loads the section and copies the input onto it. It then loads the linked
 * contacters, companies, project, supervisions and risk sources, and recomputes names, statistics
 * and information from them. Finally it saves and returns the updated DTO.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.Sections.Dtos;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.Extensions.Caching.Memory;

namespace Sylavex.WaterSupervision.Sections
{
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<
        Section,
        SectionDto,
        Guid,
        GetInputDto,
        CreateUpdateSectionDto,
        CreateUpdateSectionDto
        >, ISectionAppService
    {
        public override async Task<SectionDto> UpdateAsync(Guid id, CreateUpdateSectionDto input)
        {
            await CheckUpdatePolicyAsync();
            // Both flags start true and are not changed in this method, so both refresh branches
            // run.
            bool flagStatistics = true, flagInformation = true;
            var item = await _repository.GetAsync(id);
            // Mapping runs before the lookups, so the queries below use the IDs from the input
            // rather than the stored ones.
            ObjectMapper.Map(input, item);

            // A single query fetches the contacters for all four roles; an ID shared by several
            // roles returns one row.
            var pContacter = await _contacterRepository.GetListAsync(
                        x => x.Id == item.AgentContacterID ||
                             x.Id == item.BuildContacterID ||
                             x.Id == item.InspectContacterID ||
                             x.Id == item.OwnerContacterID);
            var pCompany = await _companyRepository.GetListAsync(
                        x => x.Id == item.AgentCompanyID ||
                             x.Id == item.BuildCompanyID ||
                             x.Id == item.InspectCompanyID ||
                             x.Id == item.OwnerCompanyID);
            var pProject = await _projectRepository.GetListAsync(x => x.Id == item.ProjectID);
            var pSupervision = await _supervisionRepository.GetListAsync(x => x.SectionID == item.Id);
            var pRiskSource = await _riskSourceRepository.GetListAsync(x => x.SectionID == item.Id);

            // The Any check guarantees that FirstOrDefault below finds the project. Names are
            // joined with no separator, e.g. "North Canal" + "Lot 3" gives "North CanalLot 3".
            if (item.FlagBidSection && pProject.Any(x => x.Id == item.ProjectID))
            {
                var project = pProject.FirstOrDefault(x => x.Id == item.ProjectID);
                item.FullSectionName = project.ProjectName + item.SectionName;
                item.FullSectionNameShort = project.ProjectNameShort + item.SectionNameShort;
            }

            if (flagStatistics) item = UpdateStatistics(item, pSupervision, pRiskSource);
            if (flagInformation)
            {
                item = UpdateInformations(item, pProject, pCompany, pContacter);
                // If UpdateSectionName returns null, the item from UpdateInformations is kept.
                item = UpdateSectionName(item, pProject) ?? item;
            }

            // Passing true asks the repository to save changes immediately, before the entity is
            // mapped back.
            await _repository.UpdateAsync(item, true);
            return ObjectMapper.Map<Section, SectionDto>(item);
        }
    }
}
