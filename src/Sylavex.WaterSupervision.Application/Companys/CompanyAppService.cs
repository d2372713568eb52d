/*
 * Exposes company records as an ABP CRUD application service, adding filtered paging,
 * deduplicating text import, batch insert, update and delete, back-filling of short names, and
 * merging of companies that share a name. Every list variant runs through GetListAsync, which
 * first narrows the queryable through CommonAppService and then applies the text filter, sort and
 * paging. MergeCompanyAll repoints project and section company references to the surviving record
 * before deleting the others, so references move first and deletion follows. Write operations
 * check the matching create, update or delete policy before touching the repositories.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys.Dtos;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Companys;

/// <summary>
/// The class-level attribute requires the base permission for every method; the create, update and
/// delete overrides below add sub-permissions on top of it.
/// </summary>
[Authorize("WaterSupervision.Company")]
public class CompanyAppService : CrudAppService<
    Company,
    CompanyDto,
    Guid,
    GetInputDto,
                                            CreateUpdateCompanyDto,
                                            CreateUpdateCompanyDto
    >, ICompanyAppService //implement the ICompanyAppService
{
    protected override string GetPolicyName { get; set; } = "WaterSupervision.Company";
    protected override string GetListPolicyName { get; set; } = "WaterSupervision.Company";
    protected override string CreatePolicyName { get; set; } = "WaterSupervision.Company.Create";
    protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Company.Update";
    protected override string DeletePolicyName { get; set; } = "WaterSupervision.Company.Delete";

    private readonly ICompanyRepository _repository;
    private readonly IRepository<Project, Guid> _projectRepository;
    private readonly IRepository<Section, Guid> _sectionRepository;
    private readonly IRepository<Company, Guid> _companyRepository;
    private readonly IRepository<Contacter, Guid> _contacterRepository;

    /// <summary>
    /// Supplies the cascade-id filtering applied at the start of GetListAsync.
    /// </summary>
    private CommonAppService _commonAppService;

    /// <summary>
    /// Never reassigned here, so every list query passes false to FilterByCascadeIds.
    /// </summary>
    private Boolean flagCascadeId = false;

	public CompanyAppService(
		IRepository<Project, Guid> projectRepository,
        IRepository<Company, Guid> companyRepository,
        IRepository<Contacter, Guid> contacterRepository,
		IRepository<Section, Guid> sectionRepository,
		CommonAppService commonAppService,
		ICompanyRepository repository) : base(repository)
	{
		// The same repository is also handed to the base class, so inherited CRUD methods and the
		// custom methods here work on the same store.
		_repository = repository;
		_projectRepository = projectRepository;
        _companyRepository = companyRepository;
		_contacterRepository = contacterRepository;
		_sectionRepository = sectionRepository;

        _commonAppService = commonAppService;
	}

	/// <summary>
	/// Total count is taken after filtering and sorting but before Skip/Take, so it reflects the
	/// whole filtered set rather than the page. For example, 45 matches with SkipCount 40 and
	/// MaxResultCount 10 give TotalCount 45 and 5 items.
	/// </summary>
	public override async Task<PagedResultDto<CompanyDto>> GetListAsync(GetInputDto input)
	{

        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds<Company>(query, flagCascadeId).ConfigureAwait(false);

        query = FilterByInputFilter(query, input.Filter);

        // Without a sort key the results are ordered by CompanyNumber, which keeps Skip/Take
        // paging stable; otherwise the Sorting string is parsed by System.Linq.Dynamic.Core.
        if (input.Sorting.IsNullOrWhiteSpace())
            query = query.OrderBy(nameof(Company.CompanyNumber));
        else
            query = query.OrderBy(input.Sorting);

        var totalCount = query.Count();
        var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
        var itemDtos = ObjectMapper.Map<List<Company>, List<CompanyDto>>(items);

        return new PagedResultDto<CompanyDto>(
                totalCount,
                itemDtos
            );
	}

    /// <summary>
    /// Reuses GetListAsync, so filtering, sorting and paging match the plain list, and only re-maps
    /// the DTOs to the table shape.
    /// </summary>
    public async Task<PagedResultDto<CompanyTableDto>> GetListTableAsync(GetInputDto input)
    {

        var result = await GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<CompanyDto>, List<CompanyTableDto>>(result.Items.ToList());

        return new PagedResultDto<CompanyTableDto>(
                result.TotalCount,
                itemDtos
            );
    }

    /// <summary>
    /// Same as GetListTableAsync, but maps to the lighter select DTO.
    /// </summary>
    public async Task<PagedResultDto<CompanySelectDto>> GetListSelectAsync(GetInputDto input)
    {

        var result = await GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<CompanyDto>, List<CompanySelectDto>>(result.Items.ToList());

        return new PagedResultDto<CompanySelectDto>(
                result.TotalCount,
                itemDtos
            );
    }

    /// <summary>
    /// A blank filter leaves the query unchanged; otherwise the shared expression builder matches
    /// the text against Id and CompanyName.
    /// </summary>
    private static IQueryable<Company> FilterByInputFilter(IQueryable<Company> query, string inputFilter)
    {
        if (string.IsNullOrWhiteSpace(inputFilter))
            return query;

		string[] props = new string[] { nameof(Company.Id), nameof(Company.CompanyName) };
		var filter = Sylavex.ClassLibrary.LambdaExpressionBuilder.GetCommonFilterExpression<Company>(props, inputFilter);
		query = query.Where(filter);
        return query;
    }

    /// <summary>
    /// Only rows whose CompanyName is new are inserted, and only those are returned. For example, a
    /// file with A, A, B where B already exists in the database inserts and returns a single A.
    /// </summary>
    public async Task<PagedResultDto<CompanyDto>> ImportDataFromUploadTxt(IFormFile input)
    {
        await CheckCreatePolicyAsync().ConfigureAwait(false);

        String moduleName = "WaterSupervision";
        String modelName = nameof(Company);

        var items = new List<CreateUpdateCompanyDto>();

        // 1、先从本地获取数据
        var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateCompanyDto>().ToList();
        // 1-1、去掉项目文件内的重复数据
        foreach (var item in importList)
        {
            // The first occurrence of a name in the file wins, and later duplicates are dropped.
            var result = items.Where(x => x.CompanyName == item.CompanyName);
            if (result.Count() == 0)
                items.Add(item);
        }

        // 2、核实数据库已经存在重复
        var repList = await _repository.GetListAsync(false).ConfigureAwait(false);
        var updateItems = new List<CreateUpdateCompanyDto>();
        foreach (var item in items)
        {
            var result = repList.Where(x => x.CompanyName == item.CompanyName).FirstOrDefault();

            if (result == null)
                updateItems.Add(item);
        }

        // Always true as written, so the insert below always runs.
        Boolean flagDebugImport = true;
        if (flagDebugImport)
        {
            await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateCompanyDto>, List<Company>>(updateItems)).ConfigureAwait(false);
        }

        var itemDtos = ObjectMapper.Map<List<CreateUpdateCompanyDto>, List<CompanyDto>>(updateItems);
        return new PagedResultDto<CompanyDto>(
          itemDtos.Count(),
          itemDtos
         );
    }

    /// <summary>
    /// Requires both update and delete permission because it rewrites references and then removes
    /// records. It groups by full CompanyName, and only when no full-name duplicates exist does it
    /// group by non-empty CompanyNameShort instead.
    /// </summary>
    public async Task<Boolean> MergeCompanyAll()
    {
        await CheckUpdatePolicyAsync().ConfigureAwait(false);
        await CheckDeletePolicyAsync().ConfigureAwait(false);

        var querySection = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
        var queryProjectOwner = await _projectRepository.GetQueryableAsync().ConfigureAwait(false);
        var queryCompany = await _companyRepository.GetQueryableAsync().ConfigureAwait(false);

        var findDuplicate = queryCompany.GroupBy(x => new { x.CompanyName })
                    .Select(g => new { Name = g.Key.CompanyName, Count = g.Count(), Items = g.ToList() })
                    .Where(x => x.Count > 1);
        if (findDuplicate.Count() == 0)
        {
            findDuplicate = queryCompany.Where(x => !string.IsNullOrEmpty(x.CompanyNameShort)).GroupBy(x => new { x.CompanyNameShort })
                    .Select(g => new { Name = g.Key.CompanyNameShort, Count = g.Count(), Items = g.ToList() })
                    .Where(x => x.Count > 1);
        }

        foreach (var duplicate in findDuplicate)
        {
            // The earliest-created company in each group survives. For example, with three
            // companies named X created at t1 < t2 < t3, the one from t1 is kept, and references
            // to the other two are moved to it before they are deleted.
            var item = duplicate.Items.OrderBy(x => x.CreationTime).FirstOrDefault();
            var merged = duplicate.Items.Where(x => x.Id != item?.Id).ToList();
            var mergedIds = merged.Select(x => (Guid?)x.Id).ToList();

            // Returning false here stops the loop, and any groups already processed stay merged.
            if (item == null || merged.Count == 0)
                return false;
            else
            {
                // 统一Project中的CompanyID
                var projectOwner = queryProjectOwner.Where(x => mergedIds.Contains(x.OwnerCompanyID));
                foreach (var p in projectOwner)
                    p.OwnerCompanyID = item.Id;
                await _projectRepository.UpdateManyAsync(projectOwner).ConfigureAwait(false);

                // A section can reference a company in four roles, and each role column is
                // rewritten and saved separately.
                var sectionAgent = querySection.Where(x => mergedIds.Contains(x.AgentCompanyID));
                foreach (var section in sectionAgent)
                    section.AgentCompanyID = item.Id;
                await _sectionRepository.UpdateManyAsync(sectionAgent).ConfigureAwait(false);
                var sectionBuild = querySection.Where(x => mergedIds.Contains(x.BuildCompanyID));
                foreach (var section in sectionBuild)
                    section.BuildCompanyID = item.Id;
                await _sectionRepository.UpdateManyAsync(sectionBuild).ConfigureAwait(false);
                var sectionInspect = querySection.Where(x => mergedIds.Contains(x.InspectCompanyID));
                foreach (var section in sectionInspect)
                    section.InspectCompanyID = item.Id;
                await _sectionRepository.UpdateManyAsync(sectionInspect).ConfigureAwait(false);

                var sectionOwner = querySection.Where(x => mergedIds.Contains(x.OwnerCompanyID));
                foreach (var section in sectionOwner)
                    section.OwnerCompanyID = item.Id;
                await _sectionRepository.UpdateManyAsync(sectionOwner).ConfigureAwait(false);


                // Deletion comes last, after every reference has been redirected.
                await _companyRepository.DeleteManyAsync(merged).ConfigureAwait(false);
            }

        }

        return true;
    }

    /// <summary>
    /// Only null short names are filled in, and empty strings are left as they are. Saving with
    /// autoSave true writes the change immediately.
    /// </summary>
    public async Task<Boolean> RefreshAllAsync()
    {
        var list = (await _repository.GetQueryableAsync().ConfigureAwait(false)).Where(x => x.CompanyNameShort == null).ToList();
        foreach (var item in list)
            item.CompanyNameShort = item.CompanyName;
        await _repository.UpdateManyAsync(list, true).ConfigureAwait(false);
        return true;
    }
    /// <summary>
    /// GetAsync throws when the id does not exist. An existing short name is kept because of the
    /// null-coalescing assignment.
    /// </summary>
    public async Task<Boolean> Refresh(Guid id)
    {
        var item = await _repository.GetAsync(id).ConfigureAwait(false);
        item.CompanyNameShort ??= item.CompanyName;
        await _repository.UpdateAsync(item, true).ConfigureAwait(false);
        return true;
    }

    #region Batch operations

    /// <summary>
    /// Unlike the text import, this inserts the input as given, with no duplicate-name checks.
    /// </summary>
    public async Task<PagedResultDto<CompanyDto>> PostList(List<CreateUpdateCompanyDto> input)
    {
        await CheckCreatePolicyAsync().ConfigureAwait(false);

        var items = ObjectMapper.Map<List<CreateUpdateCompanyDto>, List<Company>>(input);
        await _repository.InsertManyAsync(items).ConfigureAwait(false);

        var itemDtos = ObjectMapper.Map<List<Company>, List<CompanyDto>>(items);
        return new PagedResultDto<CompanyDto>(
          itemDtos.Count(),
          itemDtos
         );
    }
    /// <summary>
    /// Dtos carries the new values, Props limits which properties are copied, and FlagGuid selects
    /// whether matching is done by Id or by CompanyNumber.
    /// </summary>
    public class PutListDto {
        public List<CompanyDto> Dtos { get; set; }
        public String[] Props { get; set; }
        public Boolean FlagGuid { get; set; }
    }
    /// <summary>
    /// With Props, only those named properties are copied. Without Props, each DTO is matched by Id
    /// and fully mapped onto the entity. DTOs with no matching entity are skipped, so the returned
    /// count can be smaller than the input.
    /// </summary>
    public async Task<PagedResultDto<CompanyDto>> PutList(PutListDto input)
    {
        await CheckUpdatePolicyAsync().ConfigureAwait(false);

        var changeProps = input.Props;
        var dtos = input.Dtos;

        var changeList = new List<Company>();
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        if (changeProps != null)
        {
            var type = typeof(Company);
            var dtotype = typeof(CompanyDto);
            foreach (var item in dtos)
            {
                Company select;
                if (input.FlagGuid)
                    select = query.FirstOrDefault(x => x.Id == item.Id);
                else
                    select = query.FirstOrDefault(x => x.CompanyNumber == item.CompanyNumber);
                if (select != null)
                {
                    changeList.Add(select);

                    foreach (var prop in changeProps)
                    {
                        var propinfo = type.GetProperty(prop);
                        var dtopropinfo = dtotype.GetProperty(prop);

                        // A property is copied only if it exists on Company, CompanyDto and
                        // CreateUpdateCompanyDto, is writable on the entity and readable on the
                        // DTO, and has a compatible type. Unknown or mismatched names are ignored
                        // silently.
                        if (propinfo != null && dtopropinfo != null
                            && typeof(CreateUpdateCompanyDto).GetProperty(prop) != null
                            && propinfo.GetSetMethod() != null
                            && dtopropinfo.GetGetMethod() != null
                            && propinfo.PropertyType.IsAssignableFrom(dtopropinfo.PropertyType))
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
                var change = query.FirstOrDefault(x => x.Id == dto.Id);
                if (change != null)
                {
                    ObjectMapper.Map(dto, change);
                    changeList.Add(change);
                }
            }
        }

        // Every matched entity is saved, even if none of its listed properties actually changed.
        await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

        var itemDtos = ObjectMapper.Map<List<Company>, List<CompanyDto>>(changeList);
        return new PagedResultDto<CompanyDto>(
          itemDtos.Count(),
          itemDtos
         );
    }
    /// <summary>
    /// Entities are built from the DTOs and deleted directly, with no repository lookup first.
    /// </summary>
    public async Task<Boolean> DeleteList(List<CompanyDto> input)
    {
        await CheckDeletePolicyAsync().ConfigureAwait(false);

        var items = ObjectMapper.Map<List<CompanyDto >,List<Company>>(input);
        await _repository.DeleteManyAsync(items).ConfigureAwait(false);

        return true;
    }
    #endregion

}
