/*
 * Adds to ABP's generic section CRUD one paged query that returns table rows instead of full
 * section DTOs.
 */
using Volo.Abp.Application.Dtos;
using Sylavex.WaterSupervision.Sections.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Sections;

public interface ISectionAppService : ICrudAppService<SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>
{
    Task<PagedResultDto<SectionTableDto>> GetListTableAsync(GetInputDto input);
}
