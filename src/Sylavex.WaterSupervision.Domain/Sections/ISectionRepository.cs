/*
 * Repository contract for Section aggregates by Guid, with only the generic operations.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Sections;

public interface ISectionRepository : IRepository<Section, Guid>
{
}
