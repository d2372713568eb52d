/*
 * Serves location records through ABP's CrudAppService, with a separate permission policy for
 * reading, creating, updating and deleting. Listing starts from the repository queryable and
 * narrows it in order: CommonAppService.FilterByCascadeIds, then the free-text filter, then
 * optional JSON selection criteria. It then sorts, counts and pages the result, and the select and
 * table variants remap that same page. Bulk endpoints import from an uploaded text file and
 * insert, update or delete lists of locations. Updates and deletes only reach rows that the
 * cascade-filtered query still returns, and section lookups fill in SectionID and
 * FullSectionNameShort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.WaterSupervision.Locations.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Locations;

/// <summary>
/// The class-level attribute demands the base policy for every endpoint; the policy name properties
/// below add narrower policies for writes.
/// </summary>
[Authorize("WaterSupervision.Location")]
public class LocationAppService : CrudAppService<
                        Location, 
                        Sylavex.WaterSupervision.Locations.Dtos.LocationDto, 
                        Guid,
                        Sylavex.WaterSupervision.GetInputDto, 
                        Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto,                        
                        Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto>,
                        ILocationAppService
{
    private readonly ILocationRepository _repository;
    private readonly IRepository<Sylavex.WaterSupervision.Projects.Project, Guid> _projectRepository;
    private readonly IRepository<Sylavex.WaterSupervision.Sections.Section, Guid> _sectionRepository;

    private readonly IRepository<Sylavex.WaterSupervision.Companys.Company, Guid> _companyRepository;
    private readonly IRepository<Sylavex.WaterSupervision.Contacters.Contacter, Guid> _contacterRepository;
    private readonly IRepository<Sylavex.WaterSupervision.IsjProjectWhiteListReports.IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
    private Sylavex.WaterSupervision.Commons.CommonAppService _commonAppService;
    /// <summary>
    /// The base CRUD methods check these names, and the bulk methods check them explicitly through
    /// Check*PolicyAsync before touching data.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "WaterSupervision.Location";
    protected override string GetListPolicyName { get; set; } = "WaterSupervision.Location";
    protected override string CreatePolicyName { get; set; } = "WaterSupervision.Location.Create";
    protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Location.Update";
    protected override string DeletePolicyName { get; set; } = "WaterSupervision.Location.Delete";

    /// <summary>
    /// The shown code never reassigns this field, so every FilterByCascadeIds call from this class
    /// passes true.
    /// </summary>
    private bool flagCascadeId = true;

    public LocationAppService(
        IRepository<Sylavex.WaterSupervision.Companys.Company, Guid> companyRepository,
        IRepository<Sylavex.WaterSupervision.Contacters.Contacter, Guid> contacterRepository,
        Sylavex.WaterSupervision.Commons.CommonAppService commonAppService,
        IRepository<Sylavex.WaterSupervision.Projects.Project, Guid> projectRepository,
        IRepository<Sylavex.WaterSupervision.Sections.Section, Guid> sectionRepository,
        ILocationRepository repository) : base(repository)
    {
        _repository = repository;
        _projectRepository = projectRepository;
        _sectionRepository = sectionRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
    }

    /// <summary>
    /// Filtering comes before counting and paging, so TotalCount covers every filtered match, not
    /// just the returned page.
    /// </summary>
    public async override Task<PagedResultDto<Sylavex.WaterSupervision.Locations.Dtos.LocationDto>> GetListAsync(GetInputDto input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds(query,flagCascadeId).ConfigureAwait(false);
        query = FilterByInputFilter(query, input.Filter);

        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
        {
           // SelectTypes holds JSON text shaped like SelectTypesDto; System.Text.Json matches
           // property names case-sensitively by default, so keys must read e.g. "SectionId" or
           // "LocationType".
           var selectTypesDto = System.Text.Json.JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
           if (selectTypesDto.SectionId.HasValue) query=query.Where(x=>x.SectionID==selectTypesDto.SectionId);
           if (!string.IsNullOrWhiteSpace(selectTypesDto.LocationType)) query = query.Where(x => x.LocationType == selectTypesDto.LocationType);
           if (selectTypesDto.WaterManagementInformationShort != null && selectTypesDto.WaterManagementInformationShort.Count()>0) {
            // Dynamic LINQ binds the list as parameter @0, so ["A","B"] keeps rows whose
            // WaterManagementInformationShort is A or B; an empty or null list adds no clause.
            query=query.Where($"it.WaterManagementInformationShort in @0 ", selectTypesDto.WaterManagementInformationShort);
           }
            if (!string.IsNullOrWhiteSpace(selectTypesDto.LocationStatus)) query = query.Where(x => x.LocationStatus == selectTypesDto.LocationStatus);
        }
        

        // Sorting is a Dynamic LINQ order string such as "LocationName desc"; without one, rows
        // are ordered by SectionID so paging stays deterministic.
        if (input.Sorting.IsNullOrWhiteSpace()) input.Sorting = "SectionID";
        query = query.OrderBy(input.Sorting);

        // With 45 matches, SkipCount 20 and MaxResultCount 10, items 21–30 are returned and
        // TotalCount is 45.
        var totalCount = query.Count();
        var items = query
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .ToList();

        var itemDtos = ObjectMapper.Map<List<Location>, List<Sylavex.WaterSupervision.Locations.Dtos.LocationDto>>(items);

        return new PagedResultDto<LocationDto>(totalCount, itemDtos);
    }

    /// <summary>
    /// Each null or blank field leaves its criterion out; the fields that are set are combined with
    /// AND.
    /// </summary>
    class SelectTypesDto
    {
        public Guid? SectionId { get; set; }     
        public string LocationType { get; set; }   
        public string LocationStatus { get; set; }
        public List<string> WaterManagementInformationShort{ get; set; }
    }

    /// <summary>
    /// Reuses the full listing, so filters, sorting, paging and permissions stay identical and only
    /// the projection differs; TotalCount passes through unchanged.
    /// </summary>
    public async Task<PagedResultDto<LocationSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        var result =await GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<Sylavex.WaterSupervision.Locations.Dtos.LocationDto>,List< Sylavex.WaterSupervision.Locations.Dtos.LocationSelectDto>>(result.Items.ToList());
        return new PagedResultDto<LocationSelectDto>(result.TotalCount,itemDtos);
    }

    public async Task<PagedResultDto<LocationTableDto>> GetListTableAsync(GetInputDto input)
    {
        var result = await GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<Sylavex.WaterSupervision.Locations.Dtos.LocationDto>, List<Sylavex.WaterSupervision.Locations.Dtos.LocationTableDto>>(result.Items.ToList());
        return new PagedResultDto<LocationTableDto>(result.TotalCount, itemDtos);
    }

    /// <summary>
    /// A blank filter returns the query untouched; otherwise a library helper builds one predicate
    /// from the text over Id, LocationName and SectionID.
    /// </summary>
    private static IQueryable<Location> FilterByInputFilter(IQueryable<Location> query, string inputFilter)
    {
        if (string.IsNullOrWhiteSpace(inputFilter))
        {
            return query;
        }
        string[] propertyNames = new string[] { "Id", "LocationName","SectionID"  };
        var filter = Sylavex.ClassLibrary.LambdaExpressionBuilder.GetCommonFilterExpression<Location>(propertyNames, inputFilter);
        query = query.Where(filter);
        return query;
    }

    #region 加载TXT文件

    /// <summary>
    /// Requires the create policy. A library helper parses the file for the given module and model
    /// names, and OfType keeps only CreateUpdateLocationDto items. The returned page is built from
    /// the imported DTOs, not from the inserted entities.
    /// </summary>
    public async Task<PagedResultDto<LocationDto>> ImportDataFromUploadTxt(IFormFile input)
    {
        await CheckCreatePolicyAsync().ConfigureAwait(false);
        string moduleName = "WaterSupervision";
        string modelName = "Location";
        List<Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto> insertItems = Sylavex.ClassLibrary.SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto>().ToList();

        // flagDebug is always true here, so the block runs whenever at least one item was parsed;
        // with zero items nothing is inserted and an empty page comes back.
        var flagDebug = true;
        if (flagDebug && insertItems.Count > 0)
        {
            foreach (Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto item in insertItems)
            {
                // An item's Remarks is read as a section number and compared exactly with
                // SectionNumber; the first match wins. A match copies the section id and short
                // name and clears Remarks, while an unmatched item keeps its Remarks and has no
                // section set.
                var section = (await _sectionRepository.GetListAsync().ConfigureAwait(false)).Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
                if (section != null)
                {
                    item.SectionID = section.Id;
                    item.FullSectionNameShort = section.FullSectionNameShort;
                    item.Remarks = null;
                }
            }
            await _repository.InsertManyAsync(ObjectMapper.Map<List<Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto>, List<Location>>(insertItems)).ConfigureAwait(false);
        }

        var itemDtos = ObjectMapper.Map<List<Sylavex.WaterSupervision.Locations.Dtos.CreateUpdateLocationDto>, List<Sylavex.WaterSupervision.Locations.Dtos.LocationDto>>(insertItems);
        return new PagedResultDto<LocationDto>(itemDtos.Count(), itemDtos);
    }


    #endregion


    #region 临时
    /// <summary>
    /// Picks locations whose FullSectionNameShort is null and copies the short name from the
    /// section their SectionID points to. It returns true however many rows changed.
    /// </summary>
    public async Task<bool> RefreshAll()
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        var sections = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
        query = query.Where(x => x.FullSectionNameShort == null);

        foreach (var item in query)
        {
            // This also skips rows with no SectionID, and rows whose section no longer exists stay
            // unchanged.
            if (item.SectionID != null && string.IsNullOrEmpty(item.FullSectionNameShort))
            {

                var section = sections.Where(x => x.Id == item.SectionID).FirstOrDefault();
                if (section != null)
                {
                    item.FullSectionNameShort = section.FullSectionNameShort;
                }
            }

        }

        return true;
    }
    #endregion



    #region POST+PUT+DELETE
    /// <summary>
    /// Requires the create policy and inserts every input item with no cascade filtering; the
    /// response maps the inserted entities, so its count equals the input count.
    /// </summary>
    public async Task<PagedResultDto<LocationDto>> PostList(List<CreateUpdateLocationDto> input)
    {
        await CheckCreatePolicyAsync().ConfigureAwait(false);
        var items = ObjectMapper.Map<List<CreateUpdateLocationDto>, List<Location>>(input);
        await _repository.InsertManyAsync(items).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<Location>, List<LocationDto>>(items);
        return new PagedResultDto<LocationDto>(itemDtos.Count(), itemDtos);
    }

    /// <summary>
    /// Dtos carries new values, and Props names the properties to copy; FlagGuid selects matching
    /// by Id when true, or by LocationNumber when false.
    /// </summary>
    public class PutListDto
    {
        public List<LocationDto> Dtos { get; set; }
        public string[] Props { get; set; }
        public bool FlagGuid { get; set; }
    }


    /// <summary>
    /// Requires the update policy. With Props, it copies only the named properties by reflection;
    /// without Props, it maps each whole DTO onto its entity by Id.
    /// </summary>
    public async Task<PagedResultDto<LocationDto>> PutList(PutListDto input)
    {
        await CheckUpdatePolicyAsync().ConfigureAwait(false);
        var changeProps = input.Props;
        var dtos = input.Dtos;

        var changeList = new List<Location>();
        // Rows outside the cascade filter are not found here, so their DTOs are skipped without
        // error.
        var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
        if (changeProps != null)
        {
            var type = typeof(Location);
            var dtotype = typeof(LocationDto);
            foreach (var item in dtos)
            {
                Location? select;
                if (input.FlagGuid)
                {
                    select = query.FirstOrDefault(x => x.Id == item.Id);
                }
                else
                {
                    // If several rows share a LocationNumber, FirstOrDefault updates only one of
                    // them.
                    select = query.FirstOrDefault(x => x.LocationNumber == item.LocationNumber);
                }


                if (select != null)
                {
                    changeList.Add(select);
                    foreach (var prop in changeProps)
                    {
                        System.Reflection.PropertyInfo propinfo = type.GetProperty(prop);
                        System.Reflection.PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
                        // A name is copied only when it exists on Location, LocationDto and
                        // CreateUpdateLocationDto, so unknown names are ignored silently. SetValue
                        // does no conversion, so each DTO property's type must be assignable to
                        // the entity property's type.
                        if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateLocationDto).GetProperty(prop) != null)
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
            // This path always matches by Id, whatever FlagGuid says.
            foreach (var dto in dtos)
            {
                var change = query.FirstOrDefault(x => x.Id == dto.Id);
                if (change != null)
                {
                    change = ObjectMapper.Map(dto, change);
                    changeList.Add(change);
                }
            }
        }
        // Only matched rows are collected, so the response lists exactly the updated locations;
        // when nothing matched, an empty list is passed and returned.
        await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

        var itemDtos = ObjectMapper.Map<List<Location>, List<LocationDto>>(changeList);
        return new PagedResultDto<LocationDto>(itemDtos.Count, itemDtos);
    }

    /// <summary>
    /// Requires the delete policy. DTOs are mapped to entities and only those whose Id appears in
    /// the cascade-filtered query are deleted, while the others are ignored. It returns true
    /// regardless of how many rows were removed.
    /// </summary>
    public async Task<bool> DeleteList(List<LocationDto> input)
    {
        await CheckDeletePolicyAsync().ConfigureAwait(false);
        var items = ObjectMapper.Map<List<LocationDto>, List<Location>>(input);
        var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
        await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList()).ConfigureAwait(false);
        return true;
    }
    #endregion
}
