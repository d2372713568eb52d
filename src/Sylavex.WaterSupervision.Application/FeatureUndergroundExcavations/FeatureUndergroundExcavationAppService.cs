/*
 * Lists, creates, updates, deletes and imports underground excavation feature records through
 * ABP's CRUD service, with the single-item operations left to the base class. The list query runs
 * the repository queryable through the shared cascade-id filter, then the free-text filter, then
 * counts and pages it. The select and table variants reuse that result and only change the item
 * shape. The batch methods check the matching create, update or delete policy first and then work
 * on whole lists. The import method parses an uploaded text file and returns the parsed rows as
 * DTOs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;
using Dtos = Sylavex.WaterSupervision.FeatureUndergroundExcavations.Dtos;
using Sylavex.WaterSupervision;
using Sylavex.WaterSupervision.Commons;
using Sylavex.ClassLibrary;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Linq.Dynamic.Core;

namespace Sylavex.WaterSupervision.FeatureUndergroundExcavations
{
    public class FeatureUndergroundExcavationAppService : CrudAppService<FeatureUndergroundExcavation, FeatureUndergroundExcavationDto, Guid, GetInputDto, CreateUpdateFeatureUndergroundExcavationDto>, IFeatureUndergroundExcavationAppService
    {
        private readonly IFeatureUndergroundExcavationRepository _repository;
        private CommonAppService _commonAppService;
        /// <summary>
        /// Get and list share one permission name, while create, update and delete use suffixed
        /// names that the Check*PolicyAsync calls below enforce.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.FeatureUndergroundExcavation";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.FeatureUndergroundExcavation";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.FeatureUndergroundExcavation.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.FeatureUndergroundExcavation.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.FeatureUndergroundExcavation.Delete";
        /// <summary>
        /// Passed unchanged to FilterByCascadeIds on every list query, and nothing in this class
        /// changes it.
        /// </summary>
        private bool flagCascadeId = false;
        public FeatureUndergroundExcavationAppService(
            CommonAppService commonAppService,
            IFeatureUndergroundExcavationRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            // Makes ObjectMapper use the mapping configuration registered for
            // WaterSupervisionApplicationModule, which every Map call in this class relies on.
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }
        public override async Task<PagedResultDto<FeatureUndergroundExcavationDto>> GetListAsync(GetInputDto input)
        {
            await CheckGetListPolicyAsync().ConfigureAwait(false);
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            // The cascade filter runs before the text filter and before Count, so TotalCount
            // reflects both filters and not the whole table.
            query = await _commonAppService.FilterByCascadeIds<FeatureUndergroundExcavation>(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            var selecttypesdto = new SelectTypesDto();
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                // Malformed JSON in SelectTypes makes Deserialize throw, so the request fails
                // before any counting or paging.
                selecttypesdto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            }   
            // Counting before Skip/Take gives the full filtered total. For example, with 35
            // matches, SkipCount 20 and MaxResultCount 10, TotalCount is 35 and rows 21 to 30 are
            // returned.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<FeatureUndergroundExcavation>, List<FeatureUndergroundExcavationDto>>(items);
            return new PagedResultDto<FeatureUndergroundExcavationDto>(totalCount, itemDtos);
        }
        public async Task<PagedResultDto<FeatureUndergroundExcavationSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Reusing GetListAsync keeps the same policy check, filters and paging, and TotalCount
            // is passed through unchanged.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<FeatureUndergroundExcavationDto>, List<FeatureUndergroundExcavationSelectDto>>(result.Items.ToList());
            return new PagedResultDto<FeatureUndergroundExcavationSelectDto>(result.TotalCount, itemDtos);
        }
        public async Task<PagedResultDto<FeatureUndergroundExcavationTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<FeatureUndergroundExcavationDto>, List<FeatureUndergroundExcavationTableDto>>(result.Items.ToList());
            return new PagedResultDto<FeatureUndergroundExcavationTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// A null or blank filter returns the query untouched. Otherwise only Id and RiskSourceId
        /// are searched, using the expression that LambdaExpressionBuilder builds from the text.
        /// </summary>
        private static IQueryable<FeatureUndergroundExcavation> FilterByInputFilter(IQueryable<FeatureUndergroundExcavation> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            // 首先定义哪些属性是可搜索的
            var fields = new string[] { 
                nameof(FeatureUndergroundExcavation.Id),
                nameof(FeatureUndergroundExcavation.RiskSourceId),
            };
        
            // 使用通用的表达式构建方法，传入可搜索字段和搜索文本
            var expression = LambdaExpressionBuilder.GetCommonFilterExpression<FeatureUndergroundExcavation>(fields, inputFilter);
            // 将表达式应用到查询中
            query = query.Where(expression);
            return query;
        }

        /// <summary>
        /// Maps every input DTO to an entity and inserts them all in one repository call, so the
        /// returned count always equals the input count.
        /// </summary>
        public async Task<PagedResultDto<FeatureUndergroundExcavationDto>> PostList(List<CreateUpdateFeatureUndergroundExcavationDto> input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = this.ObjectMapper.Map<List<CreateUpdateFeatureUndergroundExcavationDto>, List < FeatureUndergroundExcavation >> (input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = this.ObjectMapper.Map<List<FeatureUndergroundExcavation>, List<FeatureUndergroundExcavationDto>>(items);
            return new PagedResultDto<FeatureUndergroundExcavationDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Runs in one of two modes. When Props is set, only the named properties are copied, and
        /// each DTO is matched by Id or by FeatureUndergroundExcavationNumber according to
        /// FlagGuid. When Props is null, the whole DTO is mapped onto the entity matched by Id.
        /// DTOs with no matching entity are skipped, so the result holds only updated rows. Dtos
        /// must be non-null in both modes.
        /// </summary>
        public async Task<PagedResultDto<FeatureUndergroundExcavationDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeprops = input.Props;
            var dtos = input.Dtos;
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var changeList = new List<FeatureUndergroundExcavation>();
            if (changeprops != null)
            {
                var type = typeof(FeatureUndergroundExcavation);
                var dtotype = typeof(FeatureUndergroundExcavationDto);
                foreach (var item in dtos)
                {
                    FeatureUndergroundExcavation select;
                    if (input.FlagGuid)
                    {
                        // Each DTO triggers its own FirstOrDefault query against the repository.
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    }
                    else
                    {
                        select = query.FirstOrDefault(x => x.FeatureUndergroundExcavationNumber == item.FeatureUndergroundExcavationNumber);
                    }
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeprops)
                        {
                            // The lookup is by exact public property name. A name missing on
                            // either the entity or the DTO type is ignored. For example, Props
                            // ["RiskSourceId"] copies only that one value.
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            if (propinfo != null && dtopropinfo != null)
                            {
                                var value = dtopropinfo.GetValue(item);
                                // SetValue throws if the DTO property's value cannot be assigned
                                // to the entity property's type, so same-named properties must
                                // have compatible types.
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

                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        // Maps onto the tracked entity instance instead of creating a new one, so
                        // UpdateManyAsync persists the changes on the loaded row.
                        this.ObjectMapper.Map<FeatureUndergroundExcavationDto, FeatureUndergroundExcavation>(dto, change);
                        changeList.Add(change);
                    }
                }
            }
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = this.ObjectMapper.Map<List<FeatureUndergroundExcavation>, List<FeatureUndergroundExcavationDto>>(changeList);
            return new PagedResultDto<FeatureUndergroundExcavationDto>(itemDtos.Count(), itemDtos);

        }
        public async Task<bool> DeleteList(List<FeatureUndergroundExcavationDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            // Entities are built from the DTOs rather than loaded, so the delete relies on the
            // values carried by each DTO. A repository failure surfaces as an exception, and true
            // is returned only after the call completes.
            var items = this.ObjectMapper.Map<List<FeatureUndergroundExcavationDto>, List<FeatureUndergroundExcavation>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }

        public async Task<PagedResultDto<FeatureUndergroundExcavationDto>> ImportDataFromUploadTxt(Microsoft.AspNetCore.Http.IFormFile input)
        {
            string moduleName = nameof(WaterSupervision);
            string modelName = nameof(FeatureUndergroundExcavation);
            // OfType keeps only parsed elements of the CreateUpdate DTO type and silently drops
            // any others.
            var items = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateFeatureUndergroundExcavationDto>().ToList();
            var flagDebugImport = false;
            if (flagDebugImport && items.Count > 0)
            {
                await _repository.InsertManyAsync(this.ObjectMapper.Map<List<CreateUpdateFeatureUndergroundExcavationDto>, List<FeatureUndergroundExcavation>>(items)).ConfigureAwait(false);
            }
            // The result count equals the number of rows that survived the OfType filter.
            var itemDtos = this.ObjectMapper.Map<List<CreateUpdateFeatureUndergroundExcavationDto>, List<FeatureUndergroundExcavationDto>>(items);
            return new PagedResultDto<FeatureUndergroundExcavationDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Target shape for the SelectTypes JSON. With System.Text.Json defaults, keys must match
        /// these property names exactly in case.
        /// </summary>
        private class SelectTypesDto
        {
            public List<string> FeatureUndergroundExcavationStatus { get; set; }
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string> RiskSourceBuilding { get; set; }
        }
        /// <summary>
        /// Request body for PutList. Props lists the property names to copy, and FlagGuid chooses
        /// matching by Id (true) or by FeatureUndergroundExcavationNumber (false) when Props is
        /// set.
        /// </summary>
        public class PutListDto
        {
            public List<FeatureUndergroundExcavationDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
    }
}
