/*
 * Serves single and bulk create, read, update, delete and import operations for duty info records
 * on top of ABP's CrudAppService, and each operation first checks its permission policy. Listing,
 * bulk update and bulk delete start from the repository query narrowed by
 * CommonAppService.FilterByCascadeIds, so they only reach records inside the caller's cascade
 * scope. GetListAsync applies a keyword filter and a JSON-encoded set of field filters, then pages
 * and maps the result; the select and table variants reuse it and remap the page. Import removes
 * duplicate uploaded rows and fills hazard and contacter links from their repositories before
 * inserting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.DutyInfoOccupationals;
using Sylavex.WaterSupervision.DutyInfoRecords.Dtos;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.Supervisions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.DutyInfoRecords
{
    /// <summary>
    /// The generic arguments fix the entity, its output DTO, a Guid key, GetInputDto for list
    /// queries, and one CreateUpdate DTO shared by create and update.
    /// </summary>
    public class DutyInfoRecordAppService : CrudAppService<DutyInfoRecord, DutyInfoRecordDto, Guid, GetInputDto, CreateUpdateDutyInfoRecordDto, CreateUpdateDutyInfoRecordDto>, IDutyInfoRecordAppService
    {
        /// <summary>
        /// The typed repository is also passed to the base class, so the inherited single-record
        /// CRUD calls and the bulk methods here use the same instance.
        /// </summary>
        private readonly IDutyInfoRecordRepository _repository;
        /// <summary>
        /// Hazards and contacters are read in import and refresh to resolve links from supervision
        /// and hazard numbers and from contacter names.
        /// </summary>
        private readonly IHazardRepository _hazardRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        /// <summary>
        /// These two repositories are read only in RefreshAllAsync.
        /// </summary>
        private readonly IRepository<Supervision, Guid> _supervisionRepository;
        private readonly IDutyInfoOccupationalRepository _occupationRepository;

        /// <summary>
        /// Supplies FilterByCascadeIds, which narrows a record query to the current user's scope;
        /// flagCascadeId is passed to it on every call.
        /// </summary>
        private CommonAppService _commonAppService;

        /// <summary>
        /// Get and list share one policy name, while create, update and delete each need their own
        /// sub-policy; the bulk methods check these same names.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.DutyInfoRecord";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.DutyInfoRecord";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.DutyInfoRecord.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.DutyInfoRecord.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.DutyInfoRecord.Delete";
        //级联角色将包含所有下属部门信息
        private bool flagCascadeId = false;
        public DutyInfoRecordAppService(CommonAppService commonAppService,
            IHazardRepository hazardRepository,
            IRepository<Contacter, Guid> contacterRepository,
            IRepository<Supervision, Guid> supervisionRepository,
            IDutyInfoOccupationalRepository occupationRepository,
            IDutyInfoRecordRepository repository) : base(repository)
        {
            _repository = repository;
            _commonAppService = commonAppService;
            _hazardRepository = hazardRepository;
            _contacterRepository = contacterRepository;
            _supervisionRepository = supervisionRepository;
            _occupationRepository = occupationRepository;
            // Ties ObjectMapper to this application module's mapping context, which every Map call
            // in this class relies on.
            base.ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
        }
        public override async Task<PagedResultDto<DutyInfoRecordDto>> GetListAsync(GetInputDto input)
        {
            await CheckGetListPolicyAsync().ConfigureAwait(false);
            IQueryable<DutyInfoRecord> query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            // The scope filter is applied first and every later filter only narrows it, so no
            // input can widen results beyond the caller's scope.
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            //根据对象筛选
            var selectTypesDto = new SelectTypesDto();
            // A null or blank SelectTypes leaves every field null and no field filter applies;
            // otherwise it must be JSON whose property names match SelectTypesDto case-sensitively
            // under the default serializer options, and malformed JSON throws.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            // Each field filter runs only when supplied: Guid fields when non-null, string fields
            // when not blank. Example: {"HazardLevel":"x"} adds only the HazardLevel equality
            // clause.
            if (selectTypesDto.SectionID != null)
                query = query.Where(x => x.SectionID == selectTypesDto.SectionID);
            if (selectTypesDto.SupervisionID != null)
                query = query.Where(x => x.SupervisionID == selectTypesDto.SupervisionID);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.SupervisionLevel))
                query = query.Where(x => x.SupervisionLevel == selectTypesDto.SupervisionLevel);
            if (selectTypesDto.HazardId != null)
                query = query.Where(x => x.HazardId == selectTypesDto.HazardId);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.HazardLevel))
                query = query.Where(x => x.HazardLevel == selectTypesDto.HazardLevel);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.PenaltyStatus))
            {
                // Any non-blank status other than this exact string selects unpenalized records,
                // so an unrecognized status value acts as the not-penalized filter instead of
                // being ignored.
                if (selectTypesDto.PenaltyStatus == "已处罚")
                    query = query.Where(x => x.FlagPenalty);
                else
                    query = query.Where(x => !x.FlagPenalty);

            }
            if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterName))
                query = query.Where(x => x.ContacterName == selectTypesDto.ContacterName);
            // Counting runs on the fully filtered query before paging, so TotalCount covers all
            // matches and not just this page.
            var totalCount = query.Count();
            // Example: SkipCount 20 with MaxResultCount 10 returns matches 21 to 30; no OrderBy is
            // applied, so order is whatever the provider returns.
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecord>, List<DutyInfoRecordDto>>(items);
            return new PagedResultDto<DutyInfoRecordDto>(totalCount, itemDtos);
        }

        public async Task<PagedResultDto<DutyInfoRecordSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Permission, scoping, filtering and paging all come from GetListAsync; only the page
            // items are remapped and TotalCount is carried over.
            var result = await GetListAsync(input).ConfigureAwait(false);
            // The cast holds because GetListAsync fills Items with the List returned by
            // ObjectMapper.Map.
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecordDto>, List<DutyInfoRecordSelectDto>>((List<DutyInfoRecordDto>)result.Items);
            return new PagedResultDto<DutyInfoRecordSelectDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<DutyInfoRecordTableDto>> GetListTableAsync(GetInputDto input)
        {
            // Same reuse as the select variant, mapping the page to the table DTO shape instead.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecordDto>, List<DutyInfoRecordTableDto>>((List<DutyInfoRecordDto>)result.Items);
            return new PagedResultDto<DutyInfoRecordTableDto>(result.TotalCount, itemDtos);
        }


        /// <summary>
        /// 条件筛选
        /// </summary>
        /// <param name="query"></param>
        /// <param name="inputFilter"></param>
        /// <returns></returns>
        private static IQueryable<DutyInfoRecord> FilterByInputFilter(IQueryable<DutyInfoRecord> query, string? inputFilter)
        {
            // A null or blank keyword returns the query unchanged.
            if(string.IsNullOrWhiteSpace(inputFilter))
                return query;
            // The predicate is built by LambdaExpressionBuilder from these four column names and
            // the keyword; how each column is compared is decided there.
            var selectColumnNames = new[] { "Id", "DutyInfoRecordNumber", "ContacterName", "ContacterId" };
            var predicate = LambdaExpressionBuilder.GetCommonFilterExpression<DutyInfoRecord>(selectColumnNames, inputFilter);
            query = query.Where(predicate);
            return query;
        }

        public async Task<PagedResultDto<DutyInfoRecordDto>> PostList(List<CreateUpdateDutyInfoRecordDto> input)
        {
            // Needs only the create policy, and the new records are not checked against the
            // caller's cascade scope.
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<CreateUpdateDutyInfoRecordDto>, List<DutyInfoRecord>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);

            // The DTOs are mapped back from the same entity instances that were just inserted.
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecord>, List<DutyInfoRecordDto>>(items);
            // TotalCount here is the number of records inserted, not a paged total.
            return new PagedResultDto<DutyInfoRecordDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Dtos carries the new values, Props names the properties to copy (null means map the
        /// whole DTO), and FlagGuid picks matching by Id instead of by DutyInfoRecordNumber.
        /// </summary>
        public class PutListDto
        {
            public List<DutyInfoRecordDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        public async Task<PagedResultDto<DutyInfoRecordDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeProps = input.Props;
            var dtos = input.Dtos;
            // Records outside the caller's scope are never found by the lookups below, so DTOs
            // aimed at them are skipped without error.
            IQueryable<DutyInfoRecord> query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
            var changeList = new List<DutyInfoRecord>();
            // With Props given, only the named properties are copied by reflection; without it,
            // the whole DTO is mapped onto the entity and matching is by Id only, whatever
            // FlagGuid says.
            if (changeProps != null)
            {
                Type type = typeof(DutyInfoRecord);
                Type dtotype = typeof(DutyInfoRecordDto);
                foreach (var item in dtos)
                {
                    DutyInfoRecord select;
                    // Each lookup is a separate query; when matching by number and several records
                    // share it, only the first returned is updated.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.DutyInfoRecordNumber == item.DutyInfoRecordNumber);
                    // DTOs with no match are skipped, so the returned list can be shorter than the
                    // input.
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            PropertyInfo propinfo = type.GetProperty(prop);
                            PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
                            // A property is copied only if that exact name exists on the entity,
                            // the output DTO and CreateUpdateDutyInfoRecordDto. Example: a name
                            // present on the first two but not on the create/update DTO is
                            // skipped.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateDutyInfoRecordDto).GetProperty(prop) != null)
                            {
                                var value = dtopropinfo.GetValue(item);
                                // SetValue throws if the value does not fit the entity property's
                                // type, which aborts the whole batch before UpdateManyAsync runs.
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
                        // Maps onto the loaded instance, so the entity fetched from the repository
                        // is what gets updated.
                        ObjectMapper.Map<DutyInfoRecordDto, DutyInfoRecord>(dto, change);
                        changeList.Add(change);
                    }

                }
            }
            // All collected entities are written in one call; the list is empty when nothing
            // matched.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecord>, List<DutyInfoRecordDto>>(changeList);
            return new PagedResultDto<DutyInfoRecordDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<bool> DeleteList(List<DutyInfoRecordDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            // Only the Ids of the incoming DTOs matter for selection: a mapped entity is kept only
            // if a record with the same Id exists in the caller's scope, checked with one Any
            // query per item.
            var items = ObjectMapper.Map<List<DutyInfoRecordDto>, List<DutyInfoRecord>>(input);
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
            await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList()).ConfigureAwait(false);
            // Returns true whenever no exception occurred, including when nothing was deleted.
            return true;
        }
        public async Task<PagedResultDto<DutyInfoRecordDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);

            // The library call parses the uploaded text file for this module and entity name, and
            // OfType drops any parsed object that is not a CreateUpdateDutyInfoRecordDto.
            var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, "WaterSupervision", "DutyInfoRecord").OfType<CreateUpdateDutyInfoRecordDto>().ToList();
            var importListCheck = new List<CreateUpdateDutyInfoRecordDto>();
            var hazards = await _hazardRepository.GetQueryableAsync().ConfigureAwait(false);
            var contacters = await _contacterRepository.GetQueryableAsync().ConfigureAwait(false);
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var contacterNames = importList.Select(x => x.ContacterName);
            // Contacters and hazards are loaded once, restricted to the names and supervision
            // numbers in the import, so the per-row lookups below run in memory.
            var contacterList = contacters.Where(x => contacterNames.Contains(x.ContacterName)).ToList();
            var hazardList = hazards.Where(x => importList.Select(x => x.SupervisionNumber).Contains(x.SupervisionNumber)).ToList();

            var items = new List<DutyInfoRecord>();
            var extraImport = true;
            if (extraImport)
            {
                #region 整合数据
                foreach (var dto in importList)
                {
                    // Rows are deduplicated on supervision number, hazard number and contacter
                    // name together; the first occurrence wins and later duplicates are dropped
                    // even if other fields differ. Example: three rows with the same triple yield
                    // one record.
                    if (importListCheck.Where(x => x.SupervisionNumber == dto.SupervisionNumber && x.HazardNumber == dto.HazardNumber && x.ContacterName == dto.ContacterName).Count() == 0)
                        importListCheck.Add(dto);
                }
                foreach (var dto in importListCheck)
                {
                    // A hazard must match both numbers; with no match, HazardId, HazardLevel and
                    // HazardType are set to null, replacing any imported values.
                    var hazard = hazardList.FirstOrDefault(x => x.SupervisionNumber == dto.SupervisionNumber && x.HazardNumber == dto.HazardNumber);
                    dto.HazardId = hazard?.Id;
                    dto.HazardLevel = hazard?.HazardLevel;
                    dto.HazardType = hazard?.HazardType;
                    // ContacterId is set only when exactly one contacter has that name; zero or
                    // several matches leave the imported value unchanged.
                    var contacter = contacterList.Where(x => x.ContacterName == dto.ContacterName);
                    if (contacter.Count() == 1)
                        dto.ContacterId = contacter.FirstOrDefault().Id;

                }
                items = ObjectMapper.Map<List<CreateUpdateDutyInfoRecordDto>, List<DutyInfoRecord>>(importListCheck);
                // All deduplicated rows are inserted in one call, without the cascade-scope check
                // used by update and delete.
                await _repository.InsertManyAsync(items).ConfigureAwait(false);
                #endregion
            }
            var itemDtos = ObjectMapper.Map<List<DutyInfoRecord>, List<DutyInfoRecordDto>>(items);
            return new PagedResultDto<DutyInfoRecordDto>(itemDtos.Count(), itemDtos);
        }

        public async Task<bool> RefreshAllAsync()
        {
            // Needs the update policy, and no cascade-scope filter is applied, so records from
            // every scope are considered.
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            IQueryable<DutyInfoRecord> query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            IQueryable<Supervision> supervisionQuery = await _supervisionRepository.GetQueryableAsync().ConfigureAwait(false);
            IQueryable<Hazard> hazardQuery = await _hazardRepository.GetQueryableAsync().ConfigureAwait(false);
            IQueryable<DutyInfoOccupational> occuptionQuery = await _occupationRepository.GetQueryableAsync().ConfigureAwait(false);

            // Only records without a contacter link are loaded and processed below.
            List<DutyInfoRecord> dutys = query.Where(x=>x.ContacterId==null).ToList();
            var groups = dutys.GroupBy(x => x.ContacterName).ToList();
            IQueryable<Contacter> contacterQuery = await _contacterRepository.GetQueryableAsync().ConfigureAwait(false);
            var flagSupervisionUpdate = false;
            if (flagSupervisionUpdate)
            {
                // Resolves each record's hazard and then that hazard's supervision in two batched
                // queries; ids is reused to hold the supervision Ids.
                var ids = dutys.Select(x => x.HazardId).ToList();
                var hazards = hazardQuery.Where(x => ids.Contains(x.Id)).ToList();
                ids = hazards.Select(x => x.SupervisionID).ToList();
                var supervisions = supervisionQuery.Where(x => ids.Contains(x.Id)).ToList();
                foreach (var item in dutys)
                {
                    var hazard = hazards.FirstOrDefault(x => x.Id == item.HazardId);
                    if (hazard != null)
                    {
                        var supervision = supervisions.FirstOrDefault(x => x.Id == hazard.SupervisionID);
                        if (supervision != null)
                        {
                            // Copies the supervision's scope, level, section, names and date onto
                            // the record, with the hazard name taken from the hazard.
                            item.CascadeId = supervision.CascadeId;
                            item.SupervisionLevel = supervision.SupervisionLevel;
                            item.SectionID = supervision.SectionID;
                            item.SupervisionID = supervision.Id;
                            item.FullSectionNameShort = supervision.FullSectionNameShort;
                            item.SupervisionDate = supervision.SupervisionDate;
                            item.HazardName = hazard.HazardName;
                        }
                    }
                }
                await _repository.UpdateManyAsync(dutys).ConfigureAwait(false);
            }
            var flagContacter = true;
            if (flagContacter)
            {
                foreach (var item in dutys)
                {
                    // Issues one query per record and takes whichever contacter with that name
                    // FirstOrDefault returns, while import accepts only a single unambiguous
                    // match.
                    var contacter = contacterQuery.FirstOrDefault(x => x.ContacterName == item.ContacterName);
                    if (contacter != null)
                        item.ContacterId = contacter.Id;
                }
            }
            return true;
        }

        /// <summary>
        /// Describes the shape of the JSON in GetInputDto.SelectTypes; each null or blank member
        /// means no filter on that field.
        /// </summary>
        private class SelectTypesDto
        {
            public Guid? SectionID { get; set; }
            public Guid? SupervisionID { get; set; }
            public string SupervisionLevel { get; set; }
            public Guid? HazardId { get; set; }
            public string HazardLevel { get; set; }
            public string ContacterName { get; set; }
            public string PenaltyStatus { get; set; }
        }
    }

}
