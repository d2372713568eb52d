/*
 * Copies a new cascade id onto every hazard linked to a section when a distributed event reports
 * that change. The hazards are read and updated within one unit of work.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.Hazards;

public class ChangeSectionCascadedIdHandler : IDistributedEventHandler<ChangeSectionCascadedIdEto>, ITransientDependency
{
    private readonly IHazardRepository _repository;

    public ChangeSectionCascadedIdHandler(IHazardRepository repository)
    {
        _repository = repository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(ChangeSectionCascadedIdEto eventData)
    {
        var items = await _repository.GetListAsync(x => x.SectionID == eventData.SectionId);
        // No matching hazards means there is nothing to change, so returning early avoids an empty
        // bulk update.
        if (items == null || !items.Any())
        {
            return;
        }
        foreach (var item in items)
        {
            item.CascadeId = eventData.CascadeId;
        }
        // All changed hazards are written in one bulk call, so they are saved together within the
        // unit of work.
        await _repository.UpdateManyAsync(items);
    }
}
