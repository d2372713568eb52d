/*
 * Refreshes stored sections chosen by id. It loads the sections, fetches each kind of related
 * record (contacters, companies, projects, supervisions, risk sources) in one query per kind, and
 * hands these in-memory lists to per-section helpers. It then saves every section in one batch and
 * returns them as table rows. A private numbering method copies project numbers from each
 * section's project onto the section.
 */
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.Sections.Dtos;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;


namespace Sylavex.WaterSupervision.Sections
{
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {
        /// <summary>
        /// Ids that match no section are ignored, so an empty or unmatched list yields an empty
        /// result with total 0.
        /// </summary>
        public async Task<PagedResultDto<SectionTableDto>> RefreshListAsync(List<Guid?> ids)
        {
            var sectionList = await _repository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
            // The ids list is reused as the key list for each lookup. The four contacter roles are
            // merged so that one query loads them all, and an id shared by several roles still
            // matches one row.
            ids = sectionList.Select(x => x.AgentContacterID).ToList();
            ids.AddRange(sectionList.Select(x => x.BuildContacterID).ToList());
            ids.AddRange(sectionList.Select(x => x.InspectContacterID).ToList());
            ids.AddRange(sectionList.Select(x => x.OwnerContacterID).ToList());
            var contacterList = await _contacterRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
            ids = sectionList.Select(x => x.AgentCompanyID).ToList();
            ids.AddRange(sectionList.Select(x => x.BuildCompanyID).ToList());
            ids.AddRange(sectionList.Select(x => x.InspectCompanyID).ToList());
            ids.AddRange(sectionList.Select(x => x.OwnerCompanyID).ToList());
            var companyList = await _companyRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
            ids = sectionList.Select(x => x.ProjectID).ToList();
            var projectList = await _projectRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
            // Supervisions and risk sources point to their section, so they are found by section
            // id.
            var sids = sectionList.Select(x => x.Id).ToList();
            var supervisionList = await _supervisionRepository.GetListAsync(x => sids.Contains(x.SectionID)).ConfigureAwait(false);
            var riskSourceList = await _riskSourceRepository.GetListAsync(x => sids.Contains(x.SectionID)).ConfigureAwait(false);
            foreach (var item in sectionList)
            {
                // The helpers work only on the lists loaded above, so the loop itself sends no
                // queries.
                UpdateInformations(item, projectList, companyList, contacterList);
                UpdateStatistics(item, supervisionList, riskSourceList);
                UpdateSectionName(item, projectList);
            }
            // All changed sections are written in a single call after the loop.
            await _repository.UpdateManyAsync(sectionList).ConfigureAwait(false);
            // Mapping goes through SectionDto to reach the table shape. The total equals the row
            // count, so three matched ids give TotalCount 3.
            var dtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(sectionList);
            var tdtos = ObjectMapper.Map<List<SectionDto>, List<SectionTableDto>>(dtos);
            return new PagedResultDto<SectionTableDto>(tdtos.Count(), tdtos);
        }


        // 编号
        private async Task<List<SectionNumberDto>> PutNumber()
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var projectQuery = await _projectRepository.GetQueryableAsync().ConfigureAwait(false);
            // Only section numbers of exactly seven characters take part in the prefix counts
            // below.
            var numbers = query.Where(x => x.SectionNumber.Length == 7).OrderByDescending(x => x.SectionNumber);

            var BD22 = numbers.Where(x => x.SectionNumber.Contains("BD22")).Count();
            var BD23 = numbers.Where(x => x.SectionNumber.Contains("BD23")).Count();
            var BD24 = numbers.Where(x => x.SectionNumber.Contains("BD24")).Count();
            var BD25 = numbers.Where(x => x.SectionNumber.Contains("BD25")).Count();
            var BD26 = numbers.Where(x => x.SectionNumber.Contains("BD26")).Count();

            // Sections whose project number is not seven characters long take the number of their
            // project. Sections without a matching project are left unchanged.
            query = query.Where(x => x.ProjectNumber.Length != 7);
            foreach (var item in query)
            {
                var project = projectQuery.FirstOrDefault(x => x.Id == item.ProjectID);
                if (project == null)
                {
                    continue;
                }
                item.ProjectNumber = project.ProjectNumber;
            }
            // The list is returned empty as built here.
            var dtos = new List<SectionNumberDto>();
            return dtos;
        }
    }
}
