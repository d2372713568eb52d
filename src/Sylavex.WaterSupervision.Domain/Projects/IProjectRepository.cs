using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Projects;

public interface IProjectRepository : IRepository<Project, Guid>
{
    /// <summary>Projects whose text fields contain the filter (all when null), sorted by the dynamic sorting text, one page.</summary>
    Task<List<Project>> GetPagedListAsync(string filter, int skipCount, int maxResultCount, string sorting);
}
