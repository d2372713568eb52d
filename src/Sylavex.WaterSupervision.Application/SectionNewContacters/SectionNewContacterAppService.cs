/*
 * Serves paged, permission-checked CRUD for section contact records and bulk-imports them from an
 * uploaded text file. GetListAsync builds the shared query: cascade filtering through the common
 * service, a default sort, a count, then one page. The select and table variants reuse that query
 * and only remap the page into other DTO shapes. The import path checks the create permission,
 * parses the upload into create DTOs, resolves each row's Remarks value to a section by section
 * number, and inserts the whole batch in one call.
 */
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.SectionNewContacters.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.WaterSupervision.Commons;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.SectionNewContacters
{
    /// <summary>
    /// The class attribute requires the base permission for every endpoint. The base CRUD methods
    /// also check the create, update and delete names below, and so does the import.
    /// </summary>
    [Authorize("WaterSupervision.SectionNewContacter")]
    public class SectionNewContacterAppService : CrudAppService<SectionNewContacter, SectionNewContacterDto, Guid, GetInputDto, CreateUpdateSectionNewContacterDto, CreateUpdateSectionNewContacterDto>, ISectionNewContacterAppService
    {
        protected override string GetPolicyName { get; set; } = "WaterSupervision.SectionNewContacter";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.SectionNewContacter";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.SectionNewContacter.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.SectionNewContacter.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.SectionNewContacter.Delete";
        private readonly ISectionNewContacterRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
        private CommonAppService _commonAppService;
        /// <summary>
        /// Passed unchanged to FilterByCascadeIds on every list query; nothing in this class
        /// changes it.
        /// </summary>
        private bool flagCascadeId = true;
        public SectionNewContacterAppService(IRepository<Company, Guid> companyRepository,
        IRepository<Contacter, Guid> contacterRepository, CommonAppService commonAppService, IRepository<Project, Guid> projectRepository, IRepository<Section, Guid> sectionRepository, ISectionNewContacterRepository repository) : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _sectionRepository = sectionRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _commonAppService = commonAppService;
        }
        public override async Task<PagedResultDto<SectionNewContacterDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // Filtering comes before the count, so TotalCount covers only the rows the filter lets
            // through.
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);

            // Sorting is a dynamic LINQ string, so a property name that does not exist on the
            // entity fails when the query is built.
            if (input.Sorting.IsNullOrWhiteSpace()) input.Sorting = "Number DESC";
            query = query.OrderBy(input.Sorting);

            // The count is taken before Skip/Take so it spans the whole filtered set. For example,
            // with 45 rows, SkipCount 20 and MaxResultCount 10, rows 21 to 30 are returned with
            // TotalCount 45.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            var itemDtos = ObjectMapper.Map<List<SectionNewContacter>, List<SectionNewContacterDto>>(items);

            return new PagedResultDto<SectionNewContacterDto>(totalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionNewContacterSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            // The cast holds because GetListAsync builds its result from a List of DTOs.
            var itemDtos = ObjectMapper.Map<List<SectionNewContacterDto>, List<SectionNewContacterSelectDto>>((List<SectionNewContacterDto>)result.Items);
            return new PagedResultDto<SectionNewContacterSelectDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionNewContacterTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<SectionNewContacterDto>, List<SectionNewContacterTableDto>>((List<SectionNewContacterDto>)result.Items);

            return new PagedResultDto<SectionNewContacterTableDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionNewContacterDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            // This is not a base CRUD method, so the create permission must be checked explicitly
            // here; the class attribute demands only the base one.
            await CheckCreatePolicyAsync().ConfigureAwait(false);

            string moduleName = "WaterSupervision";
            string modelName = nameof(SectionNewContacter);
            // OfType drops any parsed object that is not a create DTO.
            var listCreateUpdateSectionNewContacterDto = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateSectionNewContacterDto>().ToList();

            bool flagDebug = true;
            // The insert runs whenever at least one row was parsed.
            if (flagDebug && listCreateUpdateSectionNewContacterDto.Count > 0)
            {
                foreach (var item in listCreateUpdateSectionNewContacterDto)
                {
                    // Each row reads the section list and takes the first section whose
                    // SectionNumber equals the row's Remarks.
                    var section = (await _sectionRepository.GetListAsync().ConfigureAwait(false)).Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
                    // A row with no matching section keeps its Remarks and unresolved SectionID,
                    // and it is still inserted.
                    if (section != null)
                    {
                        item.SectionID = section.Id;
                        item.FullSectionNameShort = section.FullSectionNameShort;
                        // Remarks is cleared because it only carried the section number used for
                        // the lookup.
                        item.Remarks = null;
                    }
                }
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSectionNewContacterDto>, List<SectionNewContacter>>(listCreateUpdateSectionNewContacterDto)).ConfigureAwait(false);
            }
            // The returned DTOs are mapped from the parsed input, not from the inserted entities.
            // All rows come back in one page, and TotalCount equals the row count, so 3 parsed
            // rows give TotalCount 3.
            var itemDtos = ObjectMapper.Map<List<CreateUpdateSectionNewContacterDto>, List<SectionNewContacterDto>>(listCreateUpdateSectionNewContacterDto);
            return new PagedResultDto<SectionNewContacterDto>(itemDtos.Count(), itemDtos);
        }
    }
}
