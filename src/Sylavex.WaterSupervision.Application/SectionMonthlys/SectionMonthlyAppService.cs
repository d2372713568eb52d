/*
 * Serves section monthly records through the ABP CRUD application service. It adds a paged listing
 * filtered by cascade ids and free text, a bulk import from an uploaded text file, and maintenance
 * routines that read the section table. Import and refresh both link a monthly row to its section
 * by matching SectionNumber against the full section list loaded into memory, and take the
 * section's Id and, on import, its CascadeId. The inherited get, create, update and delete go
 * through the base CRUD path with the permission names declared at the top of the class.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.SectionMonthlys.Dtos;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions;
using System.Linq.Dynamic.Core;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Http;
using System;

namespace Sylavex.WaterSupervision.SectionMonthlys
{
    /// <summary>
    /// The class-level policy applies to every public method, including the custom import and
    /// refresh methods that have no policy property of their own.
    /// </summary>
    [Authorize("WaterSupervision.SectionMonthly")]
    public class SectionMonthlyAppService : CrudAppService<SectionMonthly, SectionMonthlyDto, Guid, GetInputDto, CreateUpdateSectionMonthlyDto, CreateUpdateSectionMonthlyDto>,
        ISectionMonthlyAppService
    {
        protected override string GetPolicyName { get; set; } = "WaterSupervision.SectionMonthly";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.SectionMonthly";
        /// <summary>
        /// Create, update and delete each need their own suffixed permission in addition to the
        /// base one required by the class attribute.
        /// </summary>
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.SectionMonthly.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.SectionMonthly.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.SectionMonthly.Delete";
        /// <summary>
        /// 是否进行上下级联数据访问控制，true是；false否；
        /// </summary>
        private bool flagCascadeId = true;

        private readonly ISectionMonthlyRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
        private readonly IRepository<WaterSupervision.Supervisions.Supervision, Guid> _supervisionRepository;

        private CommonAppService _commonAppService;

        /// <summary>
        /// The repository is passed to the base class, so the inherited CRUD methods and the
        /// overrides here work on the same SectionMonthly store.
        /// </summary>
        public SectionMonthlyAppService(IRepository<Company, Guid> companyRepository, IRepository<Contacter, Guid> contacterRepository, CommonAppService commonAppService, IRepository<Project, Guid> projectRepository, IRepository<Section, Guid> sectionRepository, IRepository<Supervisions.Supervision, Guid> supervisionRepository, ISectionMonthlyRepository repository) : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _sectionRepository = sectionRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _commonAppService = commonAppService;
            _supervisionRepository = supervisionRepository;
        }

        public override async Task<PagedResultDto<SectionMonthlyDto>> GetListAsync(GetInputDto input)
        {
          var  query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // The cascade filter is applied before the text filter, so a caller only ever searches
            // within the rows their cascade scope allows.
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            // With no sorting given, the default puts the highest section numbers first.
            if (input.Sorting.IsNullOrWhiteSpace())
                input.Sorting = "SectionNumber DESC";

            // ThenBy on Month keeps the rows of one section in month order whatever primary sort
            // is used.
            query = query.OrderBy(input.Sorting).ThenBy(x => x.Month);
            // The count is taken on the filtered, unpaged query, so totalCount is the full match
            // count. With SkipCount 20 and MaxResultCount 10, the page holds matches 21 to 30
            // while totalCount may be larger.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<SectionMonthly>, List<SectionMonthlyDto>>(items);
            return new PagedResultDto<SectionMonthlyDto>(totalCount, itemDtos);
        }
        public async Task<bool> PostFromSection()
        {
            // Every DTO built from a section gets this same Month value.
            DateTime dt = new DateTime(2024, 6, 30);
            var query = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
            List<Section> sections = query.ToList();
            // The section-to-DTO mapping carries the section fields that the monthly record
            // shares.
            var dtos = ObjectMapper.Map<List<Section>, List<CreateUpdateSectionMonthlyDto>>(sections);
            foreach (var d in dtos)
            {
                d.Month = dt;
            }
            bool flagpost = false;
            if(flagpost)//取消自动修改  月累计模式，本次月造型要单独控制录入
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSectionMonthlyDto>, List<SectionMonthly>>(dtos)).ConfigureAwait(false);
            
            return true;
        }
        private static IQueryable<SectionMonthly> FilterByInputFilter(IQueryable<SectionMonthly> query, string inputFilter)
        {
            // An empty or whitespace filter leaves the query untouched rather than building an
            // expression that could match nothing.
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            // Free-text search only looks at these two properties, and LambdaExpressionBuilder
            // turns them into one predicate.
            string[]? propertyNames = new string[] { "Id", "SectionID" };
            var searchExpression = LambdaExpressionBuilder.GetCommonFilterExpression<SectionMonthly>(propertyNames, inputFilter);
            query = query.Where(searchExpression);
            return query;
        }
        public async Task<PagedResultDto<SectionMonthlyDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            string moduleName = "WaterSupervision";
            string modelName = "SectionMonthly";
            // OfType keeps only the parsed objects of the create DTO type and silently drops
            // anything else the parser returns.
            List<CreateUpdateSectionMonthlyDto> creates = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateSectionMonthlyDto>().ToList();
            bool flagImportDebug = true;
            if (flagImportDebug && creates.Count > 0)
            {
                // All sections are loaded once, so each imported row is matched in memory instead
                // of with a query per row.
                var sections =( await _sectionRepository.GetListAsync()).ToList();
                foreach (var item in creates)
                {
                    // The first section with the same SectionNumber wins. A row with no match
                    // keeps whatever SectionID and CascadeId it was parsed with.
                    var select = sections.Where(x => x.SectionNumber == item.SectionNumber).FirstOrDefault();
                    if (select is not null)
                    {
                        item.SectionID = select.Id;
                        item.CascadeId = select.CascadeId;
                    }
                }
                // If the file yields no rows, this insert is skipped and an empty result is
                // returned.
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSectionMonthlyDto>, List<SectionMonthly>>(creates)).ConfigureAwait(false);
            }
            var itemDtos = ObjectMapper.Map<List<CreateUpdateSectionMonthlyDto>, List<SectionMonthlyDto>>(creates);
            // The result reports only the rows parsed from this upload, not the total number of
            // stored records.
            return new PagedResultDto<SectionMonthlyDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// 刷新数据
        /// </summary>
        /// <returns></returns>
        public async Task<bool> RefreshAllAsync()
        {

            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // Sections are read fully into a list so the lookups in the loop below run in memory.
            var sections = ( await _sectionRepository.GetQueryableAsync()).ToList();
            List<CreateUpdateSectionMonthlyDto> itemDtos = new List<CreateUpdateSectionMonthlyDto>();
            bool flagImportFromSection = false;
            if (flagImportFromSection)
            {
                foreach (var section in sections)
                {
                    CreateUpdateSectionMonthlyDto itemDto = new CreateUpdateSectionMonthlyDto();
                    itemDto.SectionID =section.Id;
                    itemDto.SectionNumber = section.SectionNumber;
                    itemDto.SectionSumAmountAlreadyCurrent = section.SectionSumAmountAlreadyCurrent;
                    itemDto.SectionSumAmountAlready = section.SectionSumAmountAlready;
                    itemDto.SectionSumAmountMonth = section.SectionSumAmountMonth;
                    itemDto.WhiteListTotalNumber = section.WhiteListTotalNumber;
                    itemDto.SectionProgress = section.SectionProgress;
                    itemDto.CurrentCompletionSituation = section.CurrentCompletionSituation;
                    itemDto.CascadeId = section.CascadeId;
                    itemDto.Month = new DateTime(2022, 9, 30);
                    itemDtos.Add(itemDto);
                }
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSectionMonthlyDto>, List<SectionMonthly>>(itemDtos)).ConfigureAwait(false);

            }
            bool flagUpdateFromSection = true;
            if(flagUpdateFromSection)
            {
                //更新主键id

                foreach (var item in query)
                {
                    // Rows that already have a SectionID are left as they are. Only unlinked rows
                    // are resolved by SectionNumber, and they stay null when no section matches.
                    if (!item.SectionID.HasValue)
                    {
                        item.SectionID = sections.Where(x => x.SectionNumber == item.SectionNumber).FirstOrDefault()?.Id;
                    }
                }
               await  _repository.UpdateManyAsync(query);

            }
            return true;
        }

    }
}
