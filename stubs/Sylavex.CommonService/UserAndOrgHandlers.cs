// Stand-in for the maker's user-and-organisation centre (Sylavex.CommonService): it answers a pushed project or
// section with the cascade id of its organisation, found or made under the root (".0.") or under its project's.
using Sylavex.CommonService.Organizations;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.CommonService.UserAndOrgs
{
    public class UserOrgHandler : IDistributedEventHandler<AddProjectUserOrgEto>, IDistributedEventHandler<AddSectionUserOrgEto>,
        ITransientDependency
    {
        public const string RootCascadeId = ".0.";
        private readonly IRepository<Organization, Guid> _organizations;
        private readonly IDistributedEventBus _eventBus;

        public UserOrgHandler(IRepository<Organization, Guid> organizations, IDistributedEventBus eventBus)
        {
            _organizations = organizations;
            _eventBus = eventBus;
        }

        public async Task HandleEventAsync(AddProjectUserOrgEto eventData)
        {
            var organization = await FindOrCreateAsync(eventData.ProjectNumber, eventData.ProjectNameShort, null, RootCascadeId);
            await _eventBus.PublishAsync(new SetProjectCascadedIdEto { ProjectNumber = eventData.ProjectNumber, CascadeId = organization.CascadeId });
        }

        public async Task HandleEventAsync(AddSectionUserOrgEto eventData)
        {
            var project = await FindOrCreateAsync(eventData.ProjectNumber, eventData.ProjectNumber, null, RootCascadeId);
            var organization = await FindOrCreateAsync(eventData.SectionNumber, eventData.FullSectionNameShortProjectNameShort, project.Id,
                project.CascadeId);
            await _eventBus.PublishAsync(new SetSectionCascadedIdEto { SectionNumber = eventData.SectionNumber, CascadeId = organization.CascadeId });
        }

        private async Task<Organization> FindOrCreateAsync(string code, string name, Guid? parentId, string parentCascadeId)
        {
            var query = await _organizations.GetQueryableAsync();
            var organization = query.FirstOrDefault(x => x.Code == code && x.ParentId == parentId);
            if (organization != null) return organization;
            var siblings = query.Count(x => x.ParentId == parentId);
            organization = new Organization { Code = code, Name = name, ParentId = parentId, CascadeId = $"{parentCascadeId}{siblings + 1}." };
            return await _organizations.InsertAsync(organization, autoSave: true);
        }
    }
}
