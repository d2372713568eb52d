/*
 * Serves the SectionEmergency records through an ABP CRUD application service, adding filtered
 * paged listing, two reshaped list views and batch create, update and delete. GetListAsync checks
 * the list policy, starts from the repository queryable, narrows it by the common service's
 * cascade filter and then by a keyword filter over fixed properties, counts, pages and maps to
 * DTOs. The select and table variants call GetListAsync and only remap its items. Each batch
 * method first checks its own permission policy, then does a single repository many-call and maps
 * the affected entities back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.SectionEmergencys.Dtos;
using AutoMapper.Internal.Mappers;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;

namespace Sylavex.WaterSupervision.SectionEmergencys
{
    /// <summary>
    /// 应用服务类
    /// </summary>
    public class SectionEmergencyAppService : CrudAppService<SectionEmergency, SectionEmergencyDto, Guid, GetInputDto, CreateUpdateSectionEmergencyDto, CreateUpdateSectionEmergencyDto>
    , ISectionEmergencyAppService
    {
        /// <summary>
        /// Kept alongside the base repository so the custom methods can reach GetQueryableAsync and
        /// the InsertMany, UpdateMany and DeleteMany calls.
        /// </summary>
        private readonly ISectionEmergencyRepository _repository;

        /// <summary>
        /// 增查权限策略
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.SectionEmergency";
        /// <summary>
        /// 分页查询权限策略
        /// </summary>
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.SectionEmergency";
        /// <summary>
        /// 新建权限策略
        /// </summary>
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.SectionEmergency.Create";
        /// <summary>
        /// 编辑权限策略
        /// </summary>
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.SectionEmergency.Update";
        /// <summary>
        /// 删除权限策略
        /// </summary>
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.SectionEmergency.Delete";

        /// <summary>
        /// Passed to FilterByCascadeIds in GetListAsync; nothing in this class assigns it, so it
        /// stays false.
        /// </summary>
        bool flagCascadeId = false;

        Commons.CommonAppService _commonAppService;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="commonAppService"></param>
        /// <param name="repository"></param>
        public SectionEmergencyAppService(Commons.CommonAppService commonAppService, ISectionEmergencyRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            //由于这里当前服务定义在域服务 Volo.Abp.Application中，应用服务又引用到了这个模块，所有这里要定义为应用层容器的上下文类型，而不是Volo.Abp.Application.AbpApplicationModel 要修改为WaterSupervisionApplicationModule
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);

        }


        /// <summary>
        /// 分页查询
        /// </summary>
        /// <returns></returns>
        public async override Task<PagedResultDto<SectionEmergencyDto>> GetListAsync(GetInputDto input)
        {
            // The permission check runs before any query, so a caller without the policy gets no
            // data and no count.
            await CheckGetListPolicyAsync();

            var query = await _repository.GetQueryableAsync();
            // The cascade filter is applied before the keyword filter, so both restrict the rows
            // that are counted and paged.
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId);

            query = FilterByInputFilter(query, input.Filter);

            var selectTypesDto = new SelectTypesDto();
            if (!String.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);


            // Counting before Skip and Take makes TotalCount the number of all matching rows, not
            // the page size: with 37 matches, SkipCount 20 and MaxResultCount 10, Items holds 10
            // rows while TotalCount is 37.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<SectionEmergency>, List<SectionEmergencyDto>>(items);
            return new PagedResultDto<SectionEmergencyDto>(totalCount, itemDtos);
        }

        /// <summary>
        /// 分页查询（下拉框选择用）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionEmergencySelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Reusing GetListAsync gives this view the same policy check, filters and paging; only
            // the item shape changes, and TotalCount is passed through unchanged.
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<SectionEmergencyDto>, List<SectionEmergencySelectDto>>(result.Items.ToList());

            return new PagedResultDto<SectionEmergencySelectDto>(result.TotalCount, itemDtos);
        }

        /// <summary>
        /// 分页查询（表格视图用）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionEmergencyTableDto>> GetListTableAsync(GetInputDto input)
        {
            // Same reuse as the select view, mapped instead to the table DTO.
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<SectionEmergencyDto>, List<SectionEmergencyTableDto>>(result.Items.ToList());

            return new PagedResultDto<SectionEmergencyTableDto>(result.TotalCount, itemDtos);
        }

        private static IQueryable<SectionEmergency> FilterByInputFilter(IQueryable<SectionEmergency> query, string inputFilter)
        {
            // A null, empty or whitespace filter leaves the query unchanged, so every row passes.
            if (String.IsNullOrWhiteSpace(inputFilter))
                return query;

            //定义了一个字符串数组 props，其中包含要用于过滤的属性名称。
            string[] props = new string[] { "Id", "SectionNumber", "SectionEmergencyNumber", "SectionID" };
            // One predicate is built from the four property names and the filter text and applied
            // as a single Where, keeping the filtering in the query rather than in memory.
            var predicate = LambdaExpressionBuilder.GetCommonFilterExpression<SectionEmergency>(props, inputFilter);
            query = query.Where(predicate);
            return query;
        }

        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionEmergencyDto>> PostList(List<CreateUpdateSectionEmergencyDto> input)
        {
            // Requires the create policy; the input DTOs become new entities and are inserted in
            // one repository call.
            await CheckCreatePolicyAsync();
            var items = ObjectMapper.Map<List<CreateUpdateSectionEmergencyDto>, List<SectionEmergency>>(input);
            await _repository.InsertManyAsync(items);
            var itemDtos = ObjectMapper.Map<List<SectionEmergency>, List<SectionEmergencyDto>>(items);
            // The returned total equals the number of input items, since every mapped entity is
            // inserted.
            return new PagedResultDto<SectionEmergencyDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// 下拉筛选类型
        /// </summary>
        private class SelectTypesDto
        {
            /// <summary>
            /// System.Text.Json matches these property names to JSON keys case-sensitively by
            /// default, so the SelectTypes string must use the same casing.
            /// </summary>
            public List<string> SectionEmergencyStatus { get; set; }
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string> RiskSourceBuilding { get; set; }
        }

        /// <summary>
        /// 批量修改用输入参数类
        /// </summary>
        public class PutListDto
        {
            /// <summary>
            /// Props holds the property names to copy; when it is null the whole DTO is mapped onto
            /// the entity instead.
            /// </summary>
            public List<SectionEmergencyDto> Dtos { get; set; }
            public string[] Props { get; set; }
            /// <summary>
            /// Chooses whether a DTO finds its entity by Id or by SectionEmergencyNumber; it only
            /// matters when Props is set.
            /// </summary>
            public bool FlagGuid { get; set; }
        }

        /// <summary>
        /// 批量编辑
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionEmergencyDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync();
            var changeProps = input.Props;
            var dtos = input.Dtos;

            var query = await _repository.GetQueryableAsync();

            List<SectionEmergency> changeList = new List<SectionEmergency>();
            //在改变少量指定字段使用自定义修改
            if (changeProps != null)
            {
                Type type = typeof(SectionEmergency);
                Type dtotype = typeof(SectionEmergencyDto);
                foreach (var item in dtos)
                {
                    SectionEmergency select;

                    // Each DTO costs one FirstOrDefault query; if several rows share a
                    // SectionEmergencyNumber, only the first one returned is updated.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.SectionEmergencyNumber == item.SectionEmergencyNumber);


                    // DTOs with no matching entity are skipped without error and do not appear in
                    // the result or its count.
                    if (select is not null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            // Names are looked up exactly on both types, and a name missing from
                            // either is ignored; for example Props ["SectionEmergencyStatus"]
                            // copies only that value and leaves every other field as stored.
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            if (propinfo != null && dtopropinfo != null)
                            {
                                var value = dtopropinfo.GetValue(item);
                                // SetValue throws if the DTO value cannot be assigned to the
                                // entity property's type.
                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            //在修改大量或者几乎全部字段时使用AutoMapper
            else
            {
                foreach (var dto in dtos)
                {
                    // In the full-mapping path entities are always matched by Id, whatever
                    // FlagGuid says.
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change is not null)
                    {
                        // Maps into the loaded entity instance, overwriting every member the
                        // mapping configures, rather than creating a new object.
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }

            }

            // All changed entities are saved in one call; if nothing matched, the list is empty
            // and the result has a count of 0.
            await _repository.UpdateManyAsync(changeList);
            var itemDtos = ObjectMapper.Map<List<SectionEmergency>, List<SectionEmergencyDto>>(changeList);
            return new PagedResultDto<SectionEmergencyDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<bool> DeleteList(List<SectionEmergencyDto> input)
        {
            await CheckDeletePolicyAsync();
            // The DTOs are mapped to entity objects here instead of being loaded from the store,
            // and those objects are handed to DeleteManyAsync.
            var items = ObjectMapper.Map<List<SectionEmergencyDto>, List<SectionEmergency>>(input);
            await _repository.DeleteManyAsync(items);
            // True is returned once the delete call completes; any exception from it propagates
            // instead of producing false.
            return true;
        }


    }

}
