/*
 * Implements the paged query of IProjectRepository. It narrows projects by filter text over three
 * number and name columns, applies a Dynamic LINQ sort string, and then cuts out one page.
 */
using System.Linq.Dynamic.Core;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace Sylavex.WaterSupervision.Projects;

public class EfCoreProjectRepository : EfCoreRepository<WaterSupervisionDbContext, Project, Guid>, IProjectRepository, ITransientDependency
{
    public EfCoreProjectRepository(WaterSupervisionDbContext dbContext) : base(dbContext)
    {
    }

    public Task<List<Project>> GetPagedListAsync(string filter, int skipCount, int maxResultCount, string sorting)
    {
        IQueryable<Project> query = DbSet;
        // A filter that is only whitespace counts as no filter, so every project stays in the
        // query.
        if (!string.IsNullOrWhiteSpace(filter))
            query = query.Where(LambdaExpressionBuilder.GetCommonFilterExpression<Project>(
                new[] { nameof(Project.ProjectNumber), nameof(Project.ProjectName), nameof(Project.ProjectNameShort) }, filter));
        // A sort text such as "ProjectName desc" is parsed at run time; blank sorting leaves the
        // query unordered, so the database decides which rows a page holds.
        if (!string.IsNullOrWhiteSpace(sorting))
            query = query.OrderBy(sorting);
        // The query runs synchronously before the Task is returned; skipCount 20 and
        // maxResultCount 10 give rows 21 to 30.
        return Task.FromResult(query.Skip(skipCount).Take(maxResultCount).ToList());
    }
}
