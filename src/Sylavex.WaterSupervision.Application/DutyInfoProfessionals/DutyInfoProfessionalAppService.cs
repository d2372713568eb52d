/*
 * Serves list, create, update and delete requests for DutyInfoProfessional records on top of the
 * ABP CrudAppService, and each custom method first checks the matching permission policy.
 * GetListAsync builds a repository query, narrows it with the cascade filter from CommonAppService
 * and a keyword filter over five properties, then counts, pages and maps the rows.
 * GetListSelectAsync and GetListTableAsync reuse that paged result and remap its items into other
 * DTO shapes. PostList, PutList and DeleteList map incoming DTOs to entities and pass them to the
 * repository's batch insert, update and delete calls; PutList can copy only named properties and
 * can match rows by Id or by DutyInfoProfessionalNumber.
 */
using AutoMapper;
using AutoMapper.Internal.Mappers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.DutyInfoProfessionals;
using Sylavex.WaterSupervision.DutyInfoProfessionals.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;

namespace Sylavex.WaterSupervision.DutyInfoProfessionals
{
    /// <summary>
    /// One CreateUpdate DTO type serves as both the create and the update input, and GetInputDto
    /// carries paging, the keyword Filter and the SelectTypes JSON.
    /// </summary>
    public class DutyInfoProfessionalAppService :
        CrudAppService<
            DutyInfoProfessional,
            DutyInfoProfessionalDto,
            Guid,
            GetInputDto,
            CreateUpdateDutyInfoProfessionalDto,
            CreateUpdateDutyInfoProfessionalDto>,
        IDutyInfoProfessionalAppService
    {
        /// <summary>
        /// Kept as the typed interface so the custom methods can reach GetQueryableAsync and the
        /// batch insert, update and delete calls.
        /// </summary>
        private readonly IDutyInfoProfessionalRepository _repository;

        /// <summary>
        /// Supplies the cascade filter that every list query passes through before the keyword
        /// filter.
        /// </summary>
        private Commons.CommonAppService _commonAppService;

        /// <summary>
        /// Get and list share one policy name, while create, update and delete use suffixed names;
        /// the batch methods check these through the Check*PolicyAsync calls.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.DutyInfoProfessional";

        protected override string GetListPolicyName { get; set; } = "WaterSupervision.DutyInfoProfessional";

        protected override string CreatePolicyName { get; set; } = "WaterSupervision.DutyInfoProfessional.Create";

        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.DutyInfoProfessional.Update";

        protected override string DeletePolicyName { get; set; } = "WaterSupervision.DutyInfoProfessional.Delete";

        /// <summary>
        /// Passed to FilterByCascadeIds on every list call, and nothing in this class changes it
        /// from false.
        /// </summary>
        private bool flagCascadeId = false;

        public DutyInfoProfessionalAppService(
            Commons.CommonAppService commonAppService,
            IDutyInfoProfessionalRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            // Makes ObjectMapper use the mappings registered for
            // WaterSupervisionApplicationModule.
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }

        /// <summary>
        /// Total is counted after both filters but before Skip/Take, so it covers every matching
        /// row; with 45 matches, SkipCount 20 and MaxResultCount 10, rows 21 to 30 come back with
        /// TotalCount 45.
        /// </summary>
        public override async Task<PagedResultDto<DutyInfoProfessionalDto>> GetListAsync(GetInputDto input)
        {
            await CheckGetListPolicyAsync().ConfigureAwait(false);

            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // 级联过滤
            query = await _commonAppService.FilterByCascadeIds(query,flagCascadeId).ConfigureAwait(false);

            // 自定义快捷过滤
            query = FilterByInputFilter(query, input.Filter);

            // SelectTypes is optional JSON; a blank value keeps the empty instance, and malformed
            // JSON makes JsonSerializer throw.
            var selectTypesDto = new SelectTypesDto();
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            var itemDtos = ObjectMapper.Map<List<DutyInfoProfessional>, List<DutyInfoProfessionalDto>>(items);

            return new PagedResultDto<DutyInfoProfessionalDto>(
                totalCount,
                itemDtos);
        }

        /// <summary>
        /// Goes through GetListAsync, so the same policy check, filters and paging apply; the cast
        /// holds because that method builds Items from a List of DutyInfoProfessionalDto.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoProfessionalSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<DutyInfoProfessionalDto>,List<DutyInfoProfessionalSelectDto>>((List<DutyInfoProfessionalDto>)result.Items);

            return new PagedResultDto<DutyInfoProfessionalSelectDto>(
                result.TotalCount,
                itemDtos);
        }

        /// <summary>
        /// Same reuse of GetListAsync as the select variant, remapped into the table DTO shape.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoProfessionalTableDto>> GetListTableAsync(GetInputDto input)
        {
                var result = await GetListAsync(input).ConfigureAwait(false);

                var itemDtos = ObjectMapper.Map<List<DutyInfoProfessionalDto>, List<DutyInfoProfessionalTableDto>>((List<DutyInfoProfessionalDto>)result.Items);

                return new PagedResultDto<DutyInfoProfessionalTableDto>(
                    result.TotalCount,
                    itemDtos);
        }

        /// <summary>
        /// A blank or whitespace filter leaves the query unchanged; otherwise
        /// LambdaExpressionBuilder builds one predicate from the filter text over the five named
        /// properties, and it decides how each property is matched.
        /// </summary>
        private static IQueryable<DutyInfoProfessional> FilterByInputFilter(IQueryable<DutyInfoProfessional> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;

            var properties = new string[] { "Id", "DutyInfoProfessionalNumber", "ContacterName", "ContacterId", "ProfessionalLevel" };

            var filterExpression = LambdaExpressionBuilder.GetCommonFilterExpression<DutyInfoProfessional>(properties, inputFilter);

            query = query.Where(filterExpression);

            return query;
        }

        /// <summary>
        /// Maps all DTOs to entities, inserts them in one repository call and maps those same
        /// entity instances back, so TotalCount equals the number of items sent.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoProfessionalDto>> PostList(List<CreateUpdateDutyInfoProfessionalDto> input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);

            var items = ObjectMapper.Map<List<CreateUpdateDutyInfoProfessionalDto>, List<DutyInfoProfessional>>(input);

            await _repository.InsertManyAsync(items).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<DutyInfoProfessional>, List<DutyInfoProfessionalDto>>(items);

            return new PagedResultDto<DutyInfoProfessionalDto>(
                itemDtos.Count(),
                itemDtos);
        }

        /// <summary>
        /// Runs one lookup per DTO; DTOs with no matching row are skipped without error, so the
        /// result holds only rows that were found and updated.
        /// </summary>
        public async Task<PagedResultDto<DutyInfoProfessionalDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);

            var changeProps = input.Props;
            var dtos = input.Dtos;

            IQueryable<DutyInfoProfessional> query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            var changeList = new List<DutyInfoProfessional>();

            // A non-null Props list switches to a partial update that copies only the named
            // properties.
            if (changeProps != null)
            {
                var type = typeof(DutyInfoProfessional);
                var dtotype = typeof(DutyInfoProfessionalDto);

                foreach (var item in dtos)
                {
                    DutyInfoProfessional select;
                    // FlagGuid picks the match key: true matches on Id, false on
                    // DutyInfoProfessionalNumber.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x=>x.Id==item.Id);
                    else
                        select = query.FirstOrDefault(x=>x.DutyInfoProfessionalNumber == item.DutyInfoProfessionalNumber);

                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // A name is copied only when the entity, the read DTO and the
                            // create/update DTO all have a property by that name, so a name
                            // missing from any of them is skipped; the value is set as-is, so
                            // SetValue throws if the property types differ.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateDutyInfoProfessionalDto).GetProperty(prop) != null)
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
                // Without Props, rows are always matched by Id whatever FlagGuid says, and the
                // whole DTO is mapped onto the loaded entity.
                foreach (var dto in dtos)
                {
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        ObjectMapper.Map<DutyInfoProfessionalDto, DutyInfoProfessional>(dto, change);
                        changeList.Add(change);
                    }
                }
            }

            // Only matched entities reach the update, and the returned count is the number matched
            // rather than the number sent.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<DutyInfoProfessional>, List<DutyInfoProfessionalDto>>(changeList);

            return new PagedResultDto<DutyInfoProfessionalDto>(
                itemDtos.Count(),
                itemDtos);
        }

        /// <summary>
        /// Maps the DTOs to entity instances, hands them to DeleteManyAsync and returns true once
        /// that call completes.
        /// </summary>
        public async Task<bool> DeleteList(List<DutyInfoProfessionalDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);

            var items = ObjectMapper.Map<List<DutyInfoProfessionalDto>, List<DutyInfoProfessional>>(input);

            await _repository.DeleteManyAsync(items).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Shape expected in the SelectTypes JSON: three optional lists of strings.
        /// </summary>
        private class SelectTypesDto
        {
            public List<string> DutyInfoProfessionalStatus { get; set; }
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string> RiskSourceBuilding { get; set; }
        }

        /// <summary>
        /// Request body for PutList: Dtos carry keys and values, Props names the properties to copy
        /// or is null for a full mapping, and FlagGuid picks the match key when Props is set.
        /// </summary>
        public class PutListDto
        {
            public List<DutyInfoProfessionalDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
    }
}
