/*
 * Serves create, read, update and delete operations and bulk maintenance for contacter records,
 * built on ABP's CrudAppService with permission checks by named policies. GetListAsync builds a
 * filtered, sorted and paged query, and the table and select variants reuse it and remap each
 * page. The refresh methods walk contacters against duty records to set duty flags and counts. The
 * merge methods repoint project and section contacter references from duplicate records to one
 * kept record, then delete the duplicates. The batch methods insert, update or delete lists of
 * records, and PutList can copy only named properties.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters.Dtos;
using Sylavex.WaterSupervision.DutyInfoRecords;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Sylavex.WaterSupervision.Commons;
using Microsoft.AspNetCore.Http;

namespace Sylavex.WaterSupervision.Contacters
{
    /// <summary>
    /// The class-level policy requires the base permission for every action, and the write actions
    /// add their own child permissions through the base class's Check*PolicyAsync calls.
    /// </summary>
    [Authorize("WaterSupervision.Contacter")]
    public class ContacterAppService : CrudAppService<Contacter, ContacterDto, Guid, GetInputDto, CreateUpdateContacterDto, CreateUpdateContacterDto>, IContacterAppService
    {
        /// <summary>
        /// This contacter-specific repository is also handed to the base class. List queries,
        /// refreshes and the batch insert, update and delete methods all use it.
        /// </summary>
        private readonly IContacterRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        /// <summary>
        /// This is a second, generic repository for the same entity. The merge and import methods
        /// use it, while the other methods use _repository.
        /// </summary>
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IDutyInfoRecordRepository _dutyRecordRepository;
        /// <summary>
        /// Supplies FilterByCascadeIds, which is the first filter GetListAsync applies.
        /// </summary>
        private CommonAppService _commonAppService;

        /// <summary>
        /// Get and GetList share the base permission, while create, update and delete each need
        /// their own child permission.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.Contacter";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.Contacter";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.Contacter.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Contacter.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.Contacter.Delete";

        /// <summary>
        /// Passed to FilterByCascadeIds. This class never assigns it again, so it stays false.
        /// </summary>
        private bool flagCascadeId = false;

        public ContacterAppService(IRepository<Project, Guid> projectRepository, IRepository<Company, Guid> companyRepository, IRepository<Contacter, Guid> contacterRepository,
            IRepository<Section, Guid> sectionRepository, IDutyInfoRecordRepository dutyRecordRepository, CommonAppService commonAppService, IContacterRepository repository)
            : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _sectionRepository = sectionRepository;
            _dutyRecordRepository = dutyRecordRepository;
            _commonAppService = commonAppService;
        }

        /// <summary>
        /// Describes the JSON object in GetInputDto.SelectTypes. It is deserialized with default
        /// System.Text.Json options, so property names must match in case.
        /// </summary>
        class SelectTypesDto
        {
            public string ContacterName { get; set; }
            public string ContacterMob { get; set; }
            public string IdentityNumber { get; set; }

            public string CompanyNameShort { get; set; }

            /// <summary>
            /// Only one exact literal turns on the duty filter in GetListAsync, and any other text
            /// is ignored.
            /// </summary>
            public string DutyContacter { get; set; }
        }


        /// <summary>
        /// The steps run in this order: cascade filter, free-text filter, sort, SelectTypes
        /// filters, then count and page. TotalCount is taken after every filter but before
        /// Skip/Take, so it is the full match count and not the page size.
        /// </summary>
        public override async Task<PagedResultDto<ContacterDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync();
            query = await _commonAppService.FilterByCascadeIds<Contacter>(query, flagCascadeId);
            query = FilterByInputFilter(query, input.Filter);
            // Sorting is a System.Linq.Dynamic.Core string such as "ContacterName desc". Without
            // one, rows sort by Id so that Skip/Take pages stay stable between calls.
            if (input.Sorting.IsNullOrWhiteSpace())
                query = query.OrderBy("Id");
            else
                query = query.OrderBy(input.Sorting);
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                // Parses the filter object, for example {"ContacterMob":"123"}. Malformed JSON
                // makes the serializer throw JsonException.
                var selectTypesDto = System.Text.Json.JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.DutyContacter))
                {
                    if (selectTypesDto.DutyContacter == "责任人")
                    {
                        query = query.Where(x => x.FlagDuty);
                        // Choosing duty persons keeps only rows with FlagDuty set and makes
                        // DutySum, highest first, the primary order in place of the earlier sort.
                        query = query.OrderByDescending(x => x.DutySum);
                    }
                }
                if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterName))
                    query = query.Where(x => x.ContacterName.Contains(selectTypesDto.ContacterName));
                if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterMob))
                    query = query.Where(x => x.ContacterMob == selectTypesDto.ContacterMob);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.IdentityNumber))
                    query = query.Where(x => x.IdentityNumber == selectTypesDto.IdentityNumber);
            }
            // Count and ToList run synchronously against the composed query.
            int totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<Contacter>, List<ContacterDto>>(items);
            return new PagedResultDto<ContacterDto>(totalCount, itemDtos);
          
        }

        /// <summary>
        /// Reuses GetListAsync so the table view shares its filters, sorting and paging, then maps
        /// the page to ContacterTableDto. TotalCount carries over unchanged.
        /// </summary>
        public async Task<PagedResultDto<ContacterTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<ContacterDto>, List<ContacterTableDto>>(result.Items.ToList());
            return new PagedResultDto<ContacterTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// Same path as GetListTableAsync, but the page is mapped to ContacterSelectDto.
        /// </summary>
        public async Task<PagedResultDto<ContacterSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<ContacterDto>, List<ContacterSelectDto>>(result.Items.ToList());
            return new PagedResultDto<ContacterSelectDto>(result.TotalCount, itemDtos);
        }

        /// <summary>
        /// LambdaExpressionBuilder builds one predicate from the five field names and the filter
        /// text. An empty or whitespace filter returns the query unchanged.
        /// </summary>
        static IQueryable<Contacter> FilterByInputFilter(IQueryable<Contacter> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter)) return query;
            var filterFieldNames = new string[] { "Id", "ContacterName", "ContacterMob", "CompanyNameShort", "Remarks" };
            var filterExpression = LambdaExpressionBuilder.GetCommonFilterExpression<Contacter>(filterFieldNames, inputFilter);
            query = query.Where(filterExpression);
            return query;
        }

        /// <summary>
        /// Runs two passes and returns true. The first fills ContacterInformation as "name/mobile"
        /// and saves those rows. The second marks contacters that have at least one duty record as
        /// FlagDuty.
        /// </summary>
        public async Task<bool> RefreshAllAsync()
        {
            var query = await _repository.GetQueryableAsync();
            var dutyQuery = await _dutyRecordRepository.GetQueryableAsync();
            // Only null values are filled, and an empty string counts as present. For example,
            // name "A" and mobile "123" give "A/123".
            var list = query.Where(x => x.ContacterInformation == null);
            bool flagRefresh = true;
            if (flagRefresh)
            {
                foreach (var item in list)
                {
                    item.ContacterInformation = item.ContacterName + "/" + item.ContacterMob;
                }
                // The second argument, true, is ABP's autoSave, so the changes are saved as part
                // of this call.
                await _repository.UpdateManyAsync(list, true);
            }
            //转负责人更新 是否负责人
            bool flagDuty = true;
            // This filter is applied to the original queryable, so the second pass covers every
            // contacter without FlagDuty and not just the rows filled above.
            query = query.Where(x => x.FlagDuty == false);
            if (flagDuty)
            {
                foreach (var item in query)
                {
                    // One duty query runs per contacter, and a count above zero means at least one
                    // record references this Id.
                    var duty = dutyQuery.Where(x => x.ContacterId == item.Id);
                    if (duty.Count() > 0)
                    {
                        item.FlagDuty = true;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// For contacters not yet flagged, sets FlagDuty and both counts from their duty records.
        /// For example, 5 records with 2 at the major hazard literal give DutySum 5 and
        /// DutyMajorSum 2. Contacters with no records keep their values.
        /// </summary>
        public async Task<bool> RefreshDutyAllAsync()
        {
            var query = await _repository.GetQueryableAsync();
            var dutyQuery = await _dutyRecordRepository.GetQueryableAsync();
            // Contacters already flagged are skipped here, and RefreshDutySumAllAsync handles
            // them.
            query = query.Where(x => x.FlagDuty == false);
            foreach (var item in query)
            {
                var dutys = dutyQuery.Where(x => x.ContacterId == item.Id);
                if (dutys.Count() > 0)
                {
                    item.FlagDuty = true;
                    item.DutySum = dutys.Count();
                    // The major count is the subset whose HazardLevel equals the literal exactly.
                    var majorDutys = dutys.Where(x => x.HazardLevel == "重大");
                    item.DutyMajorSum = majorDutys.Count();
                }
            }
            return true;
        }

        /// <summary>
        /// Recomputes DutySum and DutyMajorSum for flagged contacters only. When a contacter has no
        /// records left, the zero-count check skips it and its old counts remain.
        /// </summary>
        public async Task<bool> RefreshDutySumAllAsync()
        {
            var query = await _repository.GetQueryableAsync();
            query = query.Where(x => x.FlagDuty == true);
            var dutyQuery = await _dutyRecordRepository.GetQueryableAsync();
            foreach (var item in query)
            {
                var dutys = dutyQuery.Where(x => x.ContacterId == item.Id);
                if (dutys.Count() > 0)
                {
                    item.DutySum = dutys.Count();
                    var majorDutys = dutys.Where(x => x.HazardLevel == "重大");
                    item.DutyMajorSum = majorDutys.Count();
                }
            }
            return true;
        }

        /// <summary>
        /// SylavexClassLibrary parses the uploaded text file using the module and model names. The
        /// contacter and company tables are loaded fully into memory for the lookups below.
        /// </summary>
        public async Task<PagedResultDto<ContacterDto>> ImportDataFromUploadTxt(IFormFile file)
        {
            var moduleName = "WaterSupervision";
            var modelName = nameof(Contacter);
            // OfType keeps only CreateUpdateContacterDto entries and drops entries of any other
            // type without error.
            var importList = SylavexClassLibrary.ImportDataFromUploadTxt(file, moduleName, modelName).OfType<CreateUpdateContacterDto>().ToList();
            var items = new List<CreateUpdateContacterDto>();
            var contacterList = (await _contacterRepository.GetQueryableAsync()).ToList();
            var companyList = (await _companyRepository.GetQueryableAsync()).ToList();

            // The block below runs only when flagNewInform is true. As set here, items stays empty
            // and the method returns an empty page.
            bool flagNewInform = false;
            if (flagNewInform)
            {
                var contacterListDto = new List<CreateUpdateContacterDto>();
                foreach (var itemDto in importList)
                {
                    var information = itemDto.Remarks;
                    if (!string.IsNullOrEmpty(information))
                    {
                        var newContacter = new CreateUpdateContacterDto();
                        // Remarks are read as "company/name/mobile". For example, "Co/A/123" gives
                        // company "Co", name "A" and mobile "123".
                        var companyName = information.Split('/')[0];
                        var contacterName = information.Split('/')[1];
                        var contacterMob = information.Split('/')[2];
                        if (!string.IsNullOrEmpty(companyName))
                        {
                            // The company is matched on its full CompanyName, and its Id and short
                            // name are copied to the new contacter.
                            var company = companyList.FirstOrDefault(x => x.CompanyName == companyName);
                            if (company != null)
                            {
                                newContacter.CompanyID = company.Id;
                                newContacter.CompanyNameShort = company.CompanyNameShort;
                            }
                        }
                        if (!string.IsNullOrEmpty(contacterMob))
                        {
                            // A row is queued only when its mobile is absent from the existing
                            // contacters, so an existing record is not inserted again.
                            var contacter = contacterList.FirstOrDefault(x => x.ContacterMob == contacterMob);
                            if (contacter == null)
                            {
                                newContacter.ContacterName = contacterName;
                                newContacter.ContacterMob = contacterMob;
                                newContacter.ContacterInformation = contacterName + "/" + contacterMob;
                                contacterListDto.Add(newContacter);
                            }
                        }
                    }
                }
                foreach (var item in contacterListDto)
                {
                    // Removes duplicates within the file by mobile, keeping the first occurrence.
                    // For example, two lines with mobile "123" insert one row.
                    var result = items.Where(x => x.ContacterMob == item.ContacterMob);
                    if (result.Count() == 0) items.Add(item);
                }
                if (items.Count > 0) await _contacterRepository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateContacterDto>, List<Contacter>>(items));
            }

            var itemDtos = ObjectMapper.Map<List<CreateUpdateContacterDto>, List<ContacterDto>>(items);
            return new PagedResultDto<ContacterDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Folds the record in mergedDto into the record in dto. The project owner and all four
        /// section contacter roles that point at merged are repointed to item, then merged is
        /// deleted. Both update and delete permissions are required.
        /// </summary>
        public async Task<bool> MergeContacter(ContacterDto dto, ContacterDto mergedDto)
        {
            await CheckUpdatePolicyAsync();
            await CheckDeletePolicyAsync();
            //合并在任务分配、项目相关设置以及分区间相关设置
            var sectionQuery = await _sectionRepository.GetQueryableAsync();
            var projectQuery = await _projectRepository.GetQueryableAsync();
            var contacterQuery = await _contacterRepository.GetQueryableAsync();
            var item = contacterQuery.FirstOrDefault(x => x.Id == dto.Id);
            var merged = contacterQuery.FirstOrDefault(x => x.Id == mergedDto.Id);
            // Returns false when either record is missing. The same-id check stops a record from
            // being merged into itself and then deleted.
            if (item == null || merged == null || item.Id == merged.Id) return false;

            var projects = projectQuery.Where(x => x.OwnerContacterID == merged.Id);
            foreach (var project in projects)
            {
                project.OwnerContacterID = item.Id;
            }
            await _projectRepository.UpdateManyAsync(projects);

            // Each section role gets its own query and update, because one section may reference
            // merged in several roles and each pass rewrites only its own column.
            var sections = sectionQuery.Where(x => x.AgentContacterID == merged.Id);
            foreach (var section in sections)
            {
                section.AgentContacterID = item.Id;
            }
            await _sectionRepository.UpdateManyAsync(sections);
            sections = sectionQuery.Where(x => x.BuildContacterID == merged.Id);
            foreach (var section in sections)
            {
                section.BuildContacterID = item.Id;
            }
            await _sectionRepository.UpdateManyAsync(sections);
            sections = sectionQuery.Where(x => x.InspectContacterID == merged.Id);
            foreach (var section in sections)
            {
                section.InspectContacterID = item.Id;
            }
            await _sectionRepository.UpdateManyAsync(sections);
            sections = sectionQuery.Where(x => x.OwnerContacterID == merged.Id);
            foreach (var section in sections)
            {
                section.OwnerContacterID = item.Id;
            }
            await _sectionRepository.UpdateManyAsync(sections);
            // Deletion comes last so that every reference has moved before the merged record is
            // removed.
            await _contacterRepository.DeleteAsync(merged);
            return true;
        }

        /// <summary>
        /// Finds contacters that share both name and mobile. In each group, the earliest by
        /// CreationTime is kept and the rest are merged into it as in MergeContacter, then deleted
        /// together.
        /// </summary>
        public async Task<bool> MergeContacterAll()
        {
            await CheckUpdatePolicyAsync();
            await CheckDeletePolicyAsync();
            var sectionQuery = await _sectionRepository.GetQueryableAsync();
            var projectQuery = await _projectRepository.GetQueryableAsync();
            var contacterQuery = await _contacterRepository.GetQueryableAsync();
            // Grouping runs in the query, and Items holds the full records of each group.
            var result = from tb in contacterQuery
                         group tb by new { tb.ContacterName, tb.ContacterMob } into g
                         select new 
                         {
                             Name = g.Key.ContacterName,
                             Mobile = g.Key.ContacterMob,
                             Count = g.Count(),
                             Items = g.ToList()
                         };
            result = result.Where(x => x.Count > 1);
            foreach (var duplicate in result)
            {
                // For example, three records created at t1 < t2 < t3 keep the t1 record and merge
                // the other two.
                var item = duplicate.Items.OrderBy(x => x.CreationTime).FirstOrDefault();
                var merged = duplicate.Items.Where(x => x.Id != item?.Id).ToList();
                if (item == null || merged.Count == 0) return false;
                // The cast to Guid? lets Contains compare against the nullable contacter
                // foreign-key columns.
                var mergedIds = merged.Select(x => (Guid?)x.Id).ToList();
                var projects = projectQuery.Where(x => mergedIds.Contains(x.OwnerContacterID));
                foreach (var project in projects)
                {
                    project.OwnerContacterID = item.Id;
                }
                await _projectRepository.UpdateManyAsync(projects);

                var sections = sectionQuery.Where(x => mergedIds.Contains(x.AgentContacterID));
                foreach (var section in sections)
                {
                    section.AgentContacterID = item.Id;
                }
                await _sectionRepository.UpdateManyAsync(sections);
                sections = sectionQuery.Where(x => mergedIds.Contains(x.BuildContacterID));
                foreach (var section in sections)
                {
                    section.BuildContacterID = item.Id;
                }
                await _sectionRepository.UpdateManyAsync(sections);
                sections = sectionQuery.Where(x => mergedIds.Contains(x.InspectContacterID));
                foreach (var section in sections)
                {
                    section.InspectContacterID = item.Id;
                }
                await _sectionRepository.UpdateManyAsync(sections);
                sections = sectionQuery.Where(x => mergedIds.Contains(x.OwnerContacterID));
                foreach (var section in sections)
                {
                    section.OwnerContacterID = item.Id;
                }
                await _sectionRepository.UpdateManyAsync(sections);
                await _contacterRepository.DeleteManyAsync(merged);
            }

            return true;

        }

        /// <summary>
        /// Needs the create permission and inserts the whole mapped list in one call. The returned
        /// DTOs are mapped from the inserted entities.
        /// </summary>
        public async Task<PagedResultDto<ContacterDto>> PostList(List<CreateUpdateContacterDto> input)
        {
            await CheckCreatePolicyAsync();
            var items = ObjectMapper.Map<List<CreateUpdateContacterDto>, List<Contacter>>(input);
            await _repository.InsertManyAsync(items);

            var itemDtos = ObjectMapper.Map<List<Contacter>, List<ContacterDto>>(items);
            return new PagedResultDto<ContacterDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Request body for PutList. Dtos carry the new values, Props names the properties to copy
        /// (null means map the whole DTO), and FlagGuid chooses lookup by Id rather than by
        /// ContacterNumber.
        /// </summary>
        public class PutListDto
        {
            public List<ContacterDto> Dtos { get; set; }
            public string [] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        public async Task<PagedResultDto<ContacterDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync();
            var changeProps = input.Props;
            var dtos = input.Dtos;
            var changeList = new List<Contacter>();
            var query = await _repository.GetQueryableAsync();

            if (changeProps != null)
            {
                Type type = typeof(Contacter);
                Type dtotype = typeof(ContacterDto);
                foreach (var item in dtos)
                {
                    Contacter select;
                    // When FlagGuid is false, records are matched by ContacterNumber, and if
                    // several share a number the first one found is updated.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.ContacterNumber == item.ContacterNumber);
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // A property is copied only when that exact name exists on the entity,
                            // on ContacterDto and on CreateUpdateContacterDto. Other names in
                            // Props are skipped silently.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateContacterDto).GetProperty(prop) != null)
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
                    // Without Props, records are matched only by Id and ObjectMapper maps the
                    // whole DTO onto the loaded entity.
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            }
            // DTOs with no matching record are dropped, so the returned count can be smaller than
            // the input.
            await _repository.UpdateManyAsync(changeList);
            var itemDtos = ObjectMapper.Map<List<Contacter>, List<ContacterDto>>(changeList);
            return new PagedResultDto<ContacterDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Needs the delete permission. The entities are mapped from the given DTOs rather than
        /// loaded from the repository before DeleteManyAsync.
        /// </summary>
        public async Task<bool> DeleteList(List<ContacterDto> input)
        {
            await CheckDeletePolicyAsync();
            var items = ObjectMapper.Map<List<ContacterDto>, List<Contacter>>(input);
            await _repository.DeleteManyAsync(items);
            return true;
        }
    }
}
