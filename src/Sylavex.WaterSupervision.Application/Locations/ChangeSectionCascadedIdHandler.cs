/*
 * Handles a distributed event that moves a section to a new cascade id: it loads every location
 * whose SectionID equals the event's SectionId, copies the event's CascadeId onto each, and saves
 * them in one batch update.
 */
using System.Linq;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.Locations;

public class ChangeSectionCascadedIdHandler(ILocationRepository repository)
    : IDistributedEventHandler<ChangeSectionCascadedIdEto>, ITransientDependency
{
    private readonly ILocationRepository _repository = repository;
    public async Task HandleEventAsync(ChangeSectionCascadedIdEto eventData)
    {
        var items = await _repository.GetListAsync(x => x.SectionID == eventData.SectionId).ConfigureAwait(false);
        // Returns early when no location matches, so no empty batch update is sent.
        if (items==null||!items.Any())
        {
            return;
        }
        foreach (var item in items)
        {
            item.CascadeId = eventData.CascadeId;

        }
        await _repository.UpdateManyAsync(items).ConfigureAwait(false);
    }
}
