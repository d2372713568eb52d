/*
 * Serves DutyInfoWork records through the ABP CrudAppService base and adds filtered paging and
 * batch create, update and delete. Every public operation first checks a permission policy built
 * from the WaterSupervision.DutyInfoWork names. Listing takes the repository queryable, narrows it
 * with CommonAppService.FilterByCascadeIds and a free-text filter, then counts and pages it. The
 * select and table variants reuse that paged result and only remap its items. PutList changes
 * either named properties through reflection or whole records through the object mapper, then
 * saves all of them in one repository call.
 */
using AutoMapper;
using Sylavex.ClassLibrary;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.DutyInfoWorks.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.DutyInfoWorks
{
    /// <summary>
    /// 执勤-日常执勤
    /// 应用服务实现
    /// </summary>
    public class DutyInfoWorkAppService : CrudAppService<
            DutyInfoWork, DutyInfoWorkDto, Guid, GetInputDto, CreateUpdateDutyInfoWorkDto, CreateUpdateDutyInfoWorkDto>, IDutyInfoWorkAppService
    {
        private readonly IDutyInfoWorkRepository _repository;
        CommonAppService _commonAppService;
        #region 
        /// <summary>
        /// 授权名称
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.DutyInfoWork";
        /// <summary>
        /// Single and list reads share one policy, while create, update and delete each need their
        /// own child policy.
        /// </summary>
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.DutyInfoWork";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.DutyInfoWork.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.DutyInfoWork.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.DutyInfoWork.Delete";
        /// <summary>
        /// Nothing in this class assigns this flag, so every list query passes false to
        /// FilterByCascadeIds.
        /// </summary>
        bool flagCascadeId = false;
        public DutyInfoWorkAppService(CommonAppService commonAppService, IDutyInfoWorkRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            // Makes ObjectMapper use the mappings configured for
            // WaterSupervisionApplicationModule.
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }
        #region 查询分页
        /// <summary>
        /// 查询分页
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public override async Task<PagedResultDto<DutyInfoWorkDto>> GetListAsync(GetInputDto input)
        {
            await CheckGetListPolicyAsync();
            IQueryable<DutyInfoWork> query = await _repository.GetQueryableAsync();
            // Cascade filtering runs before the text filter and before counting, so TotalCount
            // counts only records that pass both filters.
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId);
            query = FilterByInputFilter(query, input.Filter);
            SelectTypesDto selectTypesDto = new SelectTypesDto();
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            // Counting runs before Skip and Take, so TotalCount is the full match count. For
            // example, 45 matches with SkipCount 20 and MaxResultCount 10 give TotalCount 45 and
            // items 21 to 30.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<DutyInfoWork>, List<DutyInfoWorkDto>>(items);
            return new PagedResultDto<DutyInfoWorkDto>(totalCount, itemDtos);
        }
        /// <summary>
        /// 执勤-日常执勤查询分页实现
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<DutyInfoWorkSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            // The cast works because GetListAsync builds Items from a List. TotalCount passes
            // through unchanged, and only each item's shape changes.
            var itemDtos = ObjectMapper.Map<List<DutyInfoWorkDto>, List<DutyInfoWorkSelectDto>>((List<DutyInfoWorkDto>)result.Items);
            return new PagedResultDto<DutyInfoWorkSelectDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// Works the same way as GetListSelectAsync but maps to the table DTO, so it inherits the
        /// same policy check and filters.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoWorkTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<DutyInfoWorkDto>, List<DutyInfoWorkTableDto>>((List<DutyInfoWorkDto>)result.Items);
            return new PagedResultDto<DutyInfoWorkTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// 截取input{Filter}字符串并生成Expression表达式查询
        /// </summary>
        /// <param name="query"></param>
        /// <param name="inputFilter"></param>
        /// <returns></returns>
        static IQueryable<DutyInfoWork> FilterByInputFilter(IQueryable<DutyInfoWork> query, string inputFilter)
        {
            // A null, empty or whitespace filter leaves the query unchanged, so every record that
            // passes the cascade filter is listed.
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            // The filter text is tested against these four properties, and
            // LambdaExpressionBuilder.GetCommonFilterExpression decides what counts as a match.
            var commonFilterProps = new string[] {
                nameof(DutyInfoWork.Id),nameof(DutyInfoWork.DutyInfoWorkNumber) ,nameof(DutyInfoWork.ContacterName),nameof(DutyInfoWork.ContacterId)};
            var filterEpression = LambdaExpressionBuilder.GetCommonFilterExpression<DutyInfoWork>(commonFilterProps, inputFilter);
            query = query.Where(filterEpression);
            return query;
        }
        private class SelectTypesDto
        {
            /// <summary>
            /// 事件进度
            /// </summary>
            public List<string> DutyInfoWorkStatus { get; set; }
            /// <summary>
            /// 问题类型
            /// </summary>
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string> RiskSourceBuilding { get; set; }
        }
        #endregion
        /// <summary>
        /// All input DTOs are mapped to entities and inserted in one call. The same entity
        /// instances are then mapped back for the response, so its count equals the input count,
        /// and an empty list returns zero items.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoWorkDto>> PostList(List<CreateUpdateDutyInfoWorkDto> input)
        {
            await CheckCreatePolicyAsync();
            var items = ObjectMapper.Map<List<CreateUpdateDutyInfoWorkDto>, List<DutyInfoWork>>(input);
            await _repository.InsertManyAsync(items);
            var itemDtos = ObjectMapper.Map<List<DutyInfoWork>, List<DutyInfoWorkDto>>(items);
            return new PagedResultDto<DutyInfoWorkDto>(itemDtos.Count(), itemDtos);
        }
      　
        public class PutListDto {
            public List<DutyInfoWorkDto> Dtos{ get; set; }
            /// <summary>
            /// 需要修改的属性
            /// </summary>
            public string[] Props { get; set; }= null;
            /// <summary>
            /// 是否Guid
            /// </summary>
            public bool FlagGuid { get; set; }
        }
        /// <summary>
        /// Only records already in the repository are changed. DTOs with no matching record are
        /// skipped without error and are left out of the response.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoWorkDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync();
            var changeProps= input.Props;
            var dtos = input.Dtos;
            IQueryable<DutyInfoWork> query = await _repository.GetQueryableAsync();
            var changeList = new List<DutyInfoWork>();
            // When Props is supplied, only the named properties are copied, and FlagGuid chooses
            // the match key: Id when true, DutyInfoWorkNumber otherwise.
            if (changeProps != null)
            {
                Type type = typeof(DutyInfoWork);
                var dtotype = typeof(DutyInfoWorkDto);
                foreach (var item in dtos)
                {
                    DutyInfoWork select;
                    // With FlagGuid false, if several records share a DutyInfoWorkNumber,
                    // FirstOrDefault updates only one of them.
                    if (input.FlagGuid == true)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.DutyInfoWorkNumber == item.DutyInfoWorkNumber);
                    if (select != null)
                    {
                        changeList.Add(select);
                        // A property is copied only when the entity, DutyInfoWorkDto and
                        // CreateUpdateDutyInfoWorkDto all have it. A name missing from any of the
                        // three is ignored, so a Props array of unknown names matches records but
                        // changes nothing.
                        foreach (var prop in changeProps)
                        {
                            // 获取属性的信息对象
                            var propinfo = type.GetProperty(prop);
                            // 获取Dto属性的信息对象
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // 检查属性是否存在
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateDutyInfoWorkDto).GetProperty(prop) != null)
                            {
                                // 获取属性的值
                                var value = dtopropinfo.GetValue(item);
                                // 设置属性的值
                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without Props, FlagGuid is ignored and records are matched by Id only. The
                // mapper then copies the whole DTO onto the loaded entity.
                foreach (var dto in dtos)
                {
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            }
            // All changed entities are saved in one call. The response lists only the matched
            // records, with their values after the update.
            await _repository.UpdateManyAsync(changeList);
            var itemDtos = ObjectMapper.Map<List<DutyInfoWork>, List<DutyInfoWorkDto>>(changeList);
            return new PagedResultDto<DutyInfoWorkDto>(itemDtos.Count(), itemDtos);
        }
        public async Task<bool> DeleteList(List<DutyInfoWorkDto> input)
        {
            await CheckDeletePolicyAsync();
            // The DTOs are mapped into new entity instances rather than loaded from the
            // repository, and the result is true whenever DeleteManyAsync completes without
            // throwing.
            var items = ObjectMapper.Map<List<DutyInfoWorkDto>, List<DutyInfoWork>>(input);
            await _repository.DeleteManyAsync(items);
            return true;
        }
        #endregion
    }
}
