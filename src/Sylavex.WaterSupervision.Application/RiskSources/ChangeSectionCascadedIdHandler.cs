/*
 * Reacts to a distributed event carrying a section id and cascade id: it loads the risk sources
 * whose SectionID matches, sets each one's CascadeId to the event's value, and saves them in one
 * batch update.
 */
using Sylavex.WaterSupervision.Sections;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.RiskSources;

    public class ChangeSectionCascadedIdHandler :IDistributedEventHandler< ChangeSectionCascadedIdEto>,IEventHandler, ITransientDependency
    {
    private readonly IRiskSourceRepository _repository;

    public ChangeSectionCascadedIdHandler(IRiskSourceRepository repository)
    {
        _repository = repository;
    }

    public async Task HandleEventAsync(ChangeSectionCascadedIdEto eventData)
    {

        var items = await _repository.GetListAsync(x => x.SectionID == eventData.SectionId);
      

        // With no matching risk sources, the handler returns before any update call is made.
        if (items == null || !items.Any()) {
            return;
        }


        foreach (var item in items)
        {
            item.CascadeId = eventData.CascadeId;
        }

        await _repository.UpdateManyAsync(items);     
    }

   
}
