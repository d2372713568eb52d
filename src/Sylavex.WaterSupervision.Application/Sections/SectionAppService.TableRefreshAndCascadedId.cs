/*
 * Refreshes stored sections and returns them as table rows, and separately records a cascade id
 * that arrives by distributed event. The table method loads the requested sections, batch-loads
 * their contacters, companies, projects, supervisions and risk sources with one query each, and
 * lets the per-section helpers recompute fields from those lists. It then saves the sections and
 * maps them through SectionDto to SectionTableDto. The event handler finds a section by its
 * number, stores the cascade id, flags it for pushing to the common service and publishes the
 * change keyed by the section's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.Sections.Dtos;

namespace Sylavex.WaterSupervision.Sections;

public partial class SectionAppService : CrudAppService<
    Section, //The Sect
    SectionDto, //Used to show Sections
    Guid, //Primary key of the section Opject
    GetInputDto, //Used for paging/sorting	
    CreateUpdateSectionDto, //Used to create
    CreateUpdateSectionDto //Used to update
    >,
    ISectionAppService
{
    public async Task<PagedResultDto<SectionTableDto>> GetListAsTableAsync(List<Guid?> ids)
    {
        // Ids that match no section are dropped silently; an empty list yields empty lookups and a
        // result with total 0.
        var es = await _repository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        // The parameter is reused as scratch space; ToList builds a fresh list, so the caller's
        // list is left unchanged. All four role ids of every section are added, so 2 sections give
        // 8 entries, duplicates included.
        ids = es.Select(x => x.AgentContacterID).ToList();
        ids.AddRange(es.Select(x => x.BuildContacterID));
        ids.AddRange(es.Select(x => x.InspectContacterID));
        ids.AddRange(es.Select(x => x.OwnerContacterID));
        var contacterList = await _contacterRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        ids = es.Select(x => x.AgentCompanyID).ToList();
        ids.AddRange(es.Select(x => x.BuildCompanyID));
        ids.AddRange(es.Select(x => x.InspectCompanyID));
        ids.AddRange(es.Select(x => x.OwnerCompanyID));
        var companyList = await _companyRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        ids = es.Select(x => x.ProjectID).ToList();
        var projectList = await _projectRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        var sids = es.Select(x => x.Id).ToList();
        // Supervisions and risk sources are matched on their SectionID against sids, because ids
        // by now holds project ids.
        var supervisionList = await _supervisionRepository.GetListAsync(x => sids.Contains(x.SectionID)).ConfigureAwait(false);
        var riskSourceList = await _riskSourceRepository.GetListAsync(x => sids.Contains(x.SectionID)).ConfigureAwait(false);

        foreach (var e in es)
        {
            UpdateInformations(e, projectList,companyList,contacterList);
            UpdateStatistics(e, supervisionList,riskSourceList);
            UpdateSectionName(e, projectList);
        }

        // The recomputed fields are saved in one batch before mapping, so the returned rows match
        // what is stored.
        await _repository.UpdateManyAsync(es).ConfigureAwait(false);
        var dto = ObjectMapper.Map<List<Section>, List<SectionDto>>(es);
        var tableDto = ObjectMapper.Map<List<SectionDto>, List<SectionTableDto>>(dto);
        // No paging is applied, so the total count equals the number of returned rows.
        return new PagedResultDto<SectionTableDto>(tableDto.Count(), tableDto);
    }
}


public class AddSectionCascadedId : IDistributedEventHandler<SetSectionCascadedIdEto>, ITransientDependency
{
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly ISectionRepository _SectionRepository;

    public AddSectionCascadedId(IDistributedEventBus distributedEventBus, ISectionRepository SectionRepository)
    {
        _distributedEventBus = distributedEventBus;
        _SectionRepository = SectionRepository;
    }

    public async Task HandleEventAsync(SetSectionCascadedIdEto eventData)
    {
        // If several sections share the number, only the first one returned is updated; if none
        // match, the event is ignored and nothing is published.
        var items= await _SectionRepository.GetListAsync(x => x.SectionNumber == eventData.SectionNumber).ConfigureAwait(false);
        var item=items.FirstOrDefault();
        if (item != null)
        {
            item.CascadeId=eventData.CascadeId;
            item.FlagPushCommonService = true;
            await _SectionRepository.UpdateAsync(item).ConfigureAwait(false);
            // Published only after the update call, and it carries the section's Id rather than
            // its number.
            await _distributedEventBus.PublishAsync(new ChangeSectionCascadedIdEto(){SectionId=item.Id,CascadeId=item.CascadeId}).ConfigureAwait(false);
        }
    }
}
