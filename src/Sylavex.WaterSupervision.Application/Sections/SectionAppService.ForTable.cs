/*
 * Serves two table views of sections by reusing the inherited paged GetListAsync query. Each
 * method maps the returned SectionDto page into its own row DTO through ObjectMapper. It keeps the
 * query's TotalCount, so filtering, sorting and paging match the standard list.
 */
#nullable enable
using Sylavex.WaterSupervision.Sections.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Sections
{
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {
        public async Task<PagedResultDto<SectionTableDto>> GetListForTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            var dtoResult = ObjectMapper.Map<List<SectionDto>, List<SectionTableDto>>(result.Items.ToList());
            // TotalCount counts every matching section, not just the mapped items, so clients can
            // size their pager.
            return new PagedResultDto<SectionTableDto>(result.TotalCount, dtoResult);
        }

        public async Task<PagedResultDto<SectionTableFycDto>> GetFycListForTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            // Same query and input as the plain table list; only the row DTO differs.
            var dtoResult = ObjectMapper.Map<List<SectionDto>, List<SectionTableFycDto>>(result.Items.ToList());
            return new PagedResultDto<SectionTableFycDto>(result.TotalCount, dtoResult);
        }
    }
}
