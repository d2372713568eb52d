/*
 * Saves a posted list of sections in one call, updating those whose Id is already stored and
 * inserting the rest. The caller must hold both the create and the update permission. For example,
 * with input Ids A and B where only A is stored, A's values are copied onto the loaded entity and
 * B is inserted as new.
 */
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Uow;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Sections.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Volo.Abp.Caching;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Companys;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Identity;
using Microsoft.AspNetCore.Mvc;
using Sylavex.WaterSupervision.Contacters;

namespace Sylavex.WaterSupervision.Sections
{
    /// <summary>
    /// 标段表应用服务
    /// 提供标段表的增删改查等应用服务功能。
    /// 
    /// 此服务类的主要功能包括：
    /// 1. <see cref="CreateAsync" /> - 创建标段表记录
    /// 2. <see cref="UpdateAsync" /> - 更新标段表记录
    /// 3. <see cref="DeleteAsync" /> - 删除标段表记录
    /// 4. <see cref="GetListAsync" /> - 分页查询标段表记录
    /// 5. <see cref="GetAsync" /> - 根据ID获取单个标段表记录
    ///
    /// 以上方法继承自<see cref="CrudAppService{TEntity, TEntityDto, TKey, TGetInputDto, TCreateInput, TUpdateInput}" />, 
    /// 在实现中可以根据具体业务需求重写相应方法。
    /// 
    /// <see cref="CreateUpdateSectionDto" /> 用于创建和更新操作，
    /// 表示标段表的创建输入和更新输入数据传输对象。
    /// 
    /// 依赖库: AutoMapper, ABP框架<br/>
    /// </summary>
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<
            Section,
            SectionDto,
            Guid,
            GetInputDto,
            CreateUpdateSectionDto,
            CreateUpdateSectionDto>,
        ISectionAppService
    {
        [HttpPost]
        [Route("upsert-list")]
        public async Task<bool> UpsertListAsync([FromBody] List<SectionDto> input)
        {
            // Both checks run before any work because one list can mix new and existing rows.
            await CheckCreatePolicyAsync();
            await CheckUpdatePolicyAsync();
            // Every DTO is mapped here, but only entities whose Id matched nothing stored are used
            // later, for the insert.
            var sections = ObjectMapper.Map<List<SectionDto>, List<Section>>(input);
            var ids = input.Select(x => x.Id).ToList();
            // One query loads all stored sections whose Id appears in the input. An empty input
            // loads nothing.
            var stored = (await _repository.GetQueryableAsync()).Where(x => ids.Contains(x.Id)).ToList();
            // Existing rows are changed by mapping onto the loaded entity, not replaced.
            foreach (var dto in input.Where(x => stored.Any(y => y.Id == x.Id)))
                ObjectMapper.Map(dto, stored.First(x => x.Id == dto.Id));
            await _repository.InsertManyAsync(sections.Where(x => !stored.Any(y => y.Id == x.Id)).ToList());
            // Returns true whenever no exception was thrown.
            return true;
        }
    }
}
