/*
 * Handles a distributed event carrying a section's new cascade identifier by copying it onto each
 * supervision record with that section ID, then saving them in one batch update.
 */
using System.Linq;
using Sylavex.WaterSupervision.Sections;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.Supervisions;

/// <summary>
/// 通知监管体系项级联标识
/// </summary>
public class ChangeSectionCascadedIdHandler : IDistributedEventHandler<ChangeSectionCascadedIdEto>, IEventHandler, ITransientDependency
{
    private readonly ISupervisionRepository _repository;

    public ChangeSectionCascadedIdHandler(ISupervisionRepository repository)
    {
        _repository = repository;
    }

    public async Task HandleEventAsync(ChangeSectionCascadedIdEto eventData)
    {
        var items = await _repository.GetListAsync(x => x.SectionID == eventData.SectionId).ConfigureAwait(false);
        // With no matching records, return early and skip the batch update.
        if (items == null || !items.Any())
        {
            return;
        }

        foreach (var item in items)
        {
            item.CascadeId = eventData.CascadeId;
        }

        // The loop above only changes the loaded objects in memory, and this call writes them
        // back.
        await _repository.UpdateManyAsync(items).ConfigureAwait(false);
    }
}
