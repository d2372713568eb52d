/*
 * Serves DutyInfoOccupational records through ABP's CrudAppService, with a separate permission
 * policy for reading, creating, updating and deleting. GetListAsync narrows the repository query
 * in stages: cascade-id filtering from CommonAppService, a free-text filter, then exact-match
 * filters read from a JSON string, before counting and paging. The select and table list methods
 * call GetListAsync and only remap its DTOs. The batch post, put and delete methods work on whole
 * lists with autoSave off, so writes wait for the unit of work. RefreshAllAsync fills in missing
 * ContacterId values by matching contacter names.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Sylavex.WaterSupervision;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.DutyInfoOccupationals.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Sylavex.ClassLibrary;
using Volo.Abp.ObjectMapping;
using Sylavex.WaterSupervision.Commons;

namespace Sylavex.WaterSupervision.DutyInfoOccupationals
{
    public class DutyInfoOccupationalAppService : CrudAppService<DutyInfoOccupational, DutyInfoOccupationalDto, Guid, GetInputDto, CreateUpdateDutyInfoOccupationalDto, CreateUpdateDutyInfoOccupationalDto>, IDutyInfoOccupationalAppService
    {
        private readonly IDutyInfoOccupationalRepository _repository;
        //基础信息权限设置
        protected override string GetPolicyName { get; set; } = "WaterSupervision.DutyInfoOccupational";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.DutyInfoOccupational";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.DutyInfoOccupational.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.DutyInfoOccupational.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.DutyInfoOccupational.Delete";
        private CommonAppService _commonAppService;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        /// <summary>
        /// Passed as false to FilterByCascadeIds on every list query; nothing in this class changes
        /// it.
        /// </summary>
        private bool flagCascadeId = false;
        public DutyInfoOccupationalAppService(CommonAppService commonAppService,
            IRepository<Contacter, Guid> contacterRepository,
            IDutyInfoOccupationalRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            _contacterRepository = contacterRepository;
            // Makes ObjectMapper use the mappings registered for
            // WaterSupervisionApplicationModule.
            ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }

        public async override Task<PagedResultDto<DutyInfoOccupationalDto>> GetListAsync(GetInputDto input)
        {
            // The permission check runs before any query is built.
            await CheckGetListPolicyAsync().ConfigureAwait(false);
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            //can check filters
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            // A blank Filter leaves the query unchanged.
            query = FilterByInputFilter(query, input.Filter);
            //select types
            var selectTypesDto = new SelectTypesDto();
            // SelectTypes is JSON whose keys match SelectTypesDto, e.g. {"CertState":"valid"};
            // System.Text.Json matches property names case-sensitively by default, and malformed
            // JSON throws.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = System.Text.Json.JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            // Each non-blank field adds one AND-ed equality test; missing or blank fields add
            // none.
            if (!string.IsNullOrWhiteSpace(selectTypesDto.Occupational))
                query = query.Where(x => x.Occupational == selectTypesDto.Occupational);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.OccupationalType))
                query = query.Where(x => x.OccupationalType == selectTypesDto.OccupationalType);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.CertState))
                query = query.Where(x => x.CertState == selectTypesDto.CertState);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterName))
                query = query.Where(x => x.ContacterName == selectTypesDto.ContacterName);

            // Counting before Skip/Take makes TotalCount cover every match: with 45 matches,
            // SkipCount 20 and MaxResultCount 10, items 21–30 come back with TotalCount 45.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            var itemDtos = ObjectMapper.Map<List<DutyInfoOccupational>, List<DutyInfoOccupationalDto>>(items);
            return new PagedResultDto<DutyInfoOccupationalDto>(totalCount, itemDtos);
        }
        public async Task<PagedResultDto<DutyInfoOccupationalSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Reuses GetListAsync, so the same policy check, filters and paging apply and
            // TotalCount passes through unchanged.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoOccupationalDto>, List<DutyInfoOccupationalSelectDto>>(result.Items.ToList());
            return new PagedResultDto<DutyInfoOccupationalSelectDto>(result.TotalCount, itemDtos);
        }
        public async Task<PagedResultDto<DutyInfoOccupationalTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoOccupationalDto>, List<DutyInfoOccupationalTableDto>>(result.Items.ToList());
            return new PagedResultDto<DutyInfoOccupationalTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// Target shape for deserializing GetInputDto.SelectTypes; it lives only inside this class.
        /// </summary>
        private class SelectTypesDto
        {
            public string Occupational { get; set; }
            public string OccupationalType { get; set; }
            public string CertState { get; set; }
            public string ContacterName { get; set; }

        }
        //default filter
        static IQueryable<DutyInfoOccupational> FilterByInputFilter(IQueryable<DutyInfoOccupational> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            // These property names go to LambdaExpressionBuilder, which builds the predicate that
            // is tested against inputFilter.
            var searchField = new string[] { "Id", "DutyInfoOccupationalNumber", "ContacterName", "ContacterId" };
            var queryExpressionLike = LambdaExpressionBuilder.GetCommonFilterExpression<DutyInfoOccupational>(searchField, inputFilter);
            query = query.Where(queryExpressionLike);
            return query;
        }
        public async Task<PagedResultDto<DutyInfoOccupationalDto>> PostList(List<CreateUpdateDutyInfoOccupationalDto> input)
        {
            // Batch create uses the same Create policy as the single-item create.
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<CreateUpdateDutyInfoOccupationalDto>, List<DutyInfoOccupational>>(input);
            // With autoSave false, the inserts are written when the surrounding unit of work
            // completes.
            await _repository.InsertManyAsync(items, autoSave: false).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoOccupational>, List<DutyInfoOccupationalDto>>(items);
            // TotalCount is simply the number of items inserted, which matches the input count.
            return new PagedResultDto<DutyInfoOccupationalDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Props lists the property names to copy, and FlagGuid picks the match key; a null Props
        /// means full mapping by Id.
        /// </summary>
        public class PutListDto
        {
            public List<DutyInfoOccupationalDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        public async Task<PagedResultDto<DutyInfoOccupationalDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeProps = input.Props;
            var dtos = input.Dtos;
            IQueryable<DutyInfoOccupational> query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var changeList = new List<DutyInfoOccupational>();
            //is change props   
            if (changeProps != null)
            {
                Type type = typeof(DutyInfoOccupational);
                Type dtotype = typeof(DutyInfoOccupationalDto);
                foreach (var item in dtos)
                {
                    DutyInfoOccupational select;
                    // FlagGuid true matches a record by Id, otherwise by
                    // DutyInfoOccupationalNumber; each DTO costs one query, and FirstOrDefault
                    // takes the first record if the number repeats.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.DutyInfoOccupationalNumber == item.DutyInfoOccupationalNumber);
                    // DTOs with no matching record are skipped, so the returned list holds only
                    // the records found.
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            PropertyInfo propinfo = type.GetProperty(prop);
                            PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
                            // A name is copied only if it exists on the entity, the DTO and
                            // CreateUpdateDutyInfoOccupationalDto; Props ["CertState","Bogus"]
                            // copies CertState and ignores Bogus.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateDutyInfoOccupationalDto).GetProperty(prop) != null)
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
                // Without Props, records are always matched by Id, whatever FlagGuid says, and
                // every mapped property of the DTO overwrites the entity.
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
            // Only matched records are updated, and they are written with the unit of work.
            await _repository.UpdateManyAsync(changeList, autoSave: false).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoOccupational>, List<DutyInfoOccupationalDto>>(changeList);
            return new PagedResultDto<DutyInfoOccupationalDto>(itemDtos.Count(), itemDtos);
        }
        public async Task<bool> DeleteList(List<DutyInfoOccupationalDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            // The entities are built from the DTOs rather than loaded, then handed to
            // DeleteManyAsync.
            var items = ObjectMapper.Map<List<DutyInfoOccupationalDto>, List<DutyInfoOccupational>>(input);
            await _repository.DeleteManyAsync(items, autoSave: false).ConfigureAwait(false);
            // Returns true whenever DeleteManyAsync does not throw.
            return true;
        }
        public async Task<bool> RefreshAllAsync()
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var contacterQuery = await _contacterRepository.GetQueryableAsync().ConfigureAwait(false);
            // Only records that still lack a contacter link are candidates.
            var dutys = query.Where(x => x.ContacterId == null).ToList();
            var names = dutys.Select(x => x.ContacterName);
            // The names are loaded first so all matching contacters come back in one query rather
            // than one per record.
            var contacters = contacterQuery.Where(x => names.Contains(x.ContacterName)).ToList();

            bool flagUpdate = true;
            if (flagUpdate)
            {
                foreach (var item in dutys)
                {
                    var list = contacters.Where(x => x.ContacterName == item.ContacterName);
                    // A record is linked only when exactly one contacter has its name; if the name
                    // matches none or two, ContacterId stays null.
                    if (list.Count() == 1)
                    {
                        item.ContacterId = list.FirstOrDefault().Id;
                    }
                }
                // Every candidate record is passed to the update, including ones whose ContacterId
                // stayed null.
                await _repository.UpdateManyAsync(dutys, autoSave: false).ConfigureAwait(false);
            }
            return true;
        }
    }
}
