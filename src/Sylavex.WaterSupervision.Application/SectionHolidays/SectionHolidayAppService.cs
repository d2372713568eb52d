/*
 * Serves SectionHoliday records through an ABP CRUD service, plus batch insert, update and delete,
 * each guarded by its permission policy. Every list read goes through GetListAsync: it checks the
 * policy, restricts the repository query by cascade IDs, applies the optional text filter, counts,
 * pages and maps to DTOs. The select and table variants reuse that result and remap the items to
 * their own DTO shapes. The batch methods map DTOs to entities and call the repository's many-item
 * operations.
 */
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.SectionHolidays.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.SectionHolidays
{
    public class SectionHolidayAppService : CrudAppService<SectionHoliday, SectionHolidayDto, Guid, GetInputDto, CreateUpdateSectionHolidayDto, CreateUpdateSectionHolidayDto>, ISectionHolidayAppService
    {
        private readonly ISectionHolidayRepository _repository;

        /// <summary>
        /// Used only to restrict list queries by cascade IDs.
        /// </summary>
        private CommonAppService _commonAppService;

        /// <summary>
        /// Shape expected for the JSON carried in input.SelectTypes; each list is optional.
        /// </summary>
        private class SelectTypesDto
        {
            public List<string>? SectionHolidayStatus { get; set; }
            public List<string>? WaterManagementInformationShort { get; set; }
            public List<string>? RiskSourceBuilding { get; set; }
        }

        /// <summary>
        /// Single and list reads share one policy; create, update and delete each have a suffixed
        /// policy, which the batch methods below check explicitly.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.SectionHoliday";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.SectionHoliday";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.SectionHoliday.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.SectionHoliday.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.SectionHoliday.Delete";

        #region 业务关系数据过滤控制
        /// <summary>
        /// 级联主键数据判断控制
        /// </summary>
        private bool flagCascadeId = false;
        #endregion

        public SectionHolidayAppService(CommonAppService commonAppService, ISectionHolidayRepository repository) : base(repository)
        {
            _repository = repository;

            _commonAppService = commonAppService;

            // Makes ObjectMapper use the mapping configuration of the application module.
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }

        public override async Task<PagedResultDto<SectionHolidayDto>> GetListAsync(GetInputDto input)
        {
            // The permission check runs before any query is built, so an unauthorized caller never
            // reaches the repository.
            await CheckGetListPolicyAsync().ConfigureAwait(false);
            IQueryable<SectionHoliday> query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // 根据用户角色穿越级联数据判断
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);

            // Runs after the cascade filter, so text search only narrows rows the user may already
            // see.
            query = FilterByInputFilter(query, input.Filter);

            var selectTypes = new SelectTypesDto();
            // An empty or whitespace string keeps the default instance with all lists null.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypes = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            // Counted before paging so the total covers every match: with 45 matches, SkipCount 20
            // and MaxResultCount 10, items 21–30 come back with TotalCount 45.
            int totalCount = query.Count();

            var items = query
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();

            var itemDtos = ObjectMapper.Map<List<SectionHoliday>, List<SectionHolidayDto>>(items);

            return new PagedResultDto<SectionHolidayDto>(totalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionHolidaySelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Inherits the permission check, filters and paging of GetListAsync; only the item
            // shape changes.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<SectionHolidayDto>, List<SectionHolidaySelectDto>>(result.Items.ToList());
            return new PagedResultDto<SectionHolidaySelectDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionHolidayTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<SectionHolidayDto>, List<SectionHolidayTableDto>>(result.Items.ToList());
            return new PagedResultDto<SectionHolidayTableDto>(result.TotalCount, itemDtos);
        }




        /// <summary>
        /// Returns the query unchanged for an empty or whitespace filter; otherwise the class
        /// library builds a single predicate over the four listed property names.
        /// </summary>
        private static IQueryable<SectionHoliday>? FilterByInputFilter(IQueryable<SectionHoliday>? query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter)) return query;
            var commonConditionList = new string[] { "Id", "SectionHolidayNumber", "SectionNumber", "SectionID" };
            var filterExpression = ClassLibrary.LambdaExpressionBuilder.GetCommonFilterExpression<SectionHoliday>(commonConditionList, inputFilter);
            query = query.Where(filterExpression);
            return query;
        }

        /// <summary>
        /// All items are inserted in one repository call; the returned total is the number
        /// inserted, not the table size.
        /// </summary>
        public async Task<PagedResultDto<SectionHolidayDto>> PostList(List<CreateUpdateSectionHolidayDto> input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<CreateUpdateSectionHolidayDto>, List<SectionHoliday>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<SectionHoliday>, List<SectionHolidayDto>>(items);
            return new PagedResultDto<SectionHolidayDto>(itemDtos.Count(), itemDtos);
        }
        public async Task<PagedResultDto<SectionHolidayDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var props = input.Props;
            var dtos = input.Dtos;
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var changeList = new List<SectionHoliday>();
            // With Props set, only the named properties are copied; with Props null, whole DTOs
            // are mapped onto the entities.
            if (props != null)
            {
                var type = typeof(SectionHoliday);
                var dtotype = typeof(SectionHolidayDto);
                foreach (var item in dtos)
                {
                    // FlagGuid picks the match key: Id when true, SectionHolidayNumber when false.
                    // If several rows share a number, only the first one returned is updated.
                    var select = input.FlagGuid ? query.FirstOrDefault(x => x.Id == item.Id) : query.FirstOrDefault(x => x.SectionHolidayNumber == item.SectionHolidayNumber);

                    // DTOs with no matching row are skipped without error and are absent from the
                    // result.
                    if (select is not null)
                    {
                        changeList.Add(select);
                        foreach (var prop in props)
                        {
                            // A name must exist as a public property on both the entity and the
                            // DTO, with matching case, or it is ignored. The value is assigned
                            // without conversion, so a type that does not fit makes SetValue
                            // throw.
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);

                            if (propinfo != null && dtopropinfo != null)
                            {
                                var value = dtopropinfo.GetValue(item);

                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var dto in dtos)
                {
                    // This branch always matches by Id, whatever FlagGuid is.
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change is not null)
                    {
                        ObjectMapper.Map(dto, change);

                        changeList.Add(change);
                    }
                }
            }

            // Every matched entity is saved in one update call, after all changes have been
            // applied.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<SectionHoliday>, List<SectionHolidayDto>>(changeList);
            return new PagedResultDto<SectionHolidayDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Request body for PutList: the DTOs to apply, the optional names of the properties to
        /// copy, and the flag that selects the match key.
        /// </summary>
        public class PutListDto
        {
            public List<SectionHolidayDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        public async Task<bool> DeleteList(List<SectionHolidayDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            // Entities are rebuilt from the DTOs rather than loaded from the repository; the
            // method returns true whenever no exception is thrown.
            var items = ObjectMapper.Map<List<SectionHolidayDto>, List<SectionHoliday>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }
    }
}
