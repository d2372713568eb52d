/*
 * Companies are stored and queried through ABP's generic Guid-keyed repository.
 */
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Companys;

public interface ICompanyRepository : IRepository<Company, Guid>
{
}
