/*
 * Handles a distributed event carrying a section id and a cascade id by copying that cascade id
 * onto every rectification reply stored for the section, then saving them in one batch.
 */
using Sylavex.WaterSupervision.Sections;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.RectificationReplys;

public class ChangeSectionCascadedIdHandler :
    IDistributedEventHandler<ChangeSectionCascadedIdEto>,
    ITransientDependency
{
    private readonly IRectificationReplyRepository _repository;

    public ChangeSectionCascadedIdHandler(
        IRectificationReplyRepository repository)
    {
        _repository = repository;
    }

    public async Task HandleEventAsync(ChangeSectionCascadedIdEto eventData)
    {
        var items = await _repository
            .GetListAsync(x => x.SectionID == eventData.SectionId)
            .ConfigureAwait(false);

        // With no matching replies it returns early, so no update call is made.
        if (items == null || !items.Any())
        {
            return;
        }

        foreach (var item in items)
        {
            item.CascadeId = eventData.CascadeId;
        }

        // Saves all modified replies together, only after every item has its new cascade id.
        await _repository
            .UpdateManyAsync(items)
            .ConfigureAwait(false);
    }
}
