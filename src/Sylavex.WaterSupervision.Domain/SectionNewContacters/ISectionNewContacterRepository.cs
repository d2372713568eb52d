/*
 * Repository contract for SectionNewContacter aggregates by Guid, adding no custom queries.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionNewContacters;

public interface ISectionNewContacterRepository : IRepository<SectionNewContacter, Guid>
{
}
