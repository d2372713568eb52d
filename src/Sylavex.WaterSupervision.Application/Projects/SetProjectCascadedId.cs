/*
 * Handles a distributed event by finding the project with the event's project number, copying the
 * event's cascade id onto it, setting its push flag and saving it.
 */
using System.Linq;
using System.Threading.Tasks;
using Sylavex.CommonService.UserAndOrgs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.Projects;

public class SetProjectCascadedId(
    IProjectRepository projectRepository)
    : IDistributedEventHandler<SetProjectCascadedIdEto>, ITransientDependency
{
    private readonly IProjectRepository _projectRepository = projectRepository;
    public async Task HandleEventAsync(SetProjectCascadedIdEto eventData)
    {
        var items = await _projectRepository.GetListAsync(x => x.ProjectNumber == eventData.ProjectNumber)
            .ConfigureAwait(false);
        // Only the first matching project is updated; with no match the event is dropped without
        // error.
        var item = items.FirstOrDefault();
        if (item!=null)
        {
            item.CascadeId = eventData.CascadeId;
            item.FlagPushCommonService = true;
            await _projectRepository.UpdateAsync(item)
                .ConfigureAwait(false);
        }
    }
}
