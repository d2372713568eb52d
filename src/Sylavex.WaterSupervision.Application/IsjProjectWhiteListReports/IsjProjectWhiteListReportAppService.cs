/*
 * Serves CRUD, listing and import operations for whitelist report records, each behind a
 * permission policy. The two list variants reuse the base paged query and remap its items into a
 * select shape or a table shape, keeping the base total count. Text-file import parses uploaded
 * rows into create DTOs and inserts them in bulk. A matching pass pairs each report with a section
 * that has the same project id and copies values in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Uow;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Commons;
using Sylavex.ClassLibrary;
using Microsoft.AspNetCore.Http;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports;

/// <summary>
/// This class-level policy gates every method, and the policy names below further separate create,
/// update and delete rights.
/// </summary>
[Authorize("WaterSupervision.IsjProjectWhiteListReport")]
public class IsjProjectWhiteListReportAppService : CrudAppService<
        IsjProjectWhiteListReport,
        IsjProjectWhiteListReportDto,
        Guid,
        GetInputDto, //Used for paging/sorting
        CreateUpdateIsjProjectWhiteListReportDto,
        CreateUpdateIsjProjectWhiteListReportDto>
        , IIsjProjectWhiteListReportAppService
{
    private readonly IRepository<Project, Guid> _projectRepository;
    private readonly IRepository<Company, Guid> _companyRepository;
    private readonly IRepository<Contacter, Guid> _contacterRepository;
    private readonly IRepository<Section, Guid> _sectionRepository;
    private CommonAppService _commonAppService;
    /// <summary>
    /// Get and list share the base policy name, so any caller admitted to the service can read,
    /// while writes need the suffixed policies.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "WaterSupervision.IsjProjectWhiteListReport";
    protected override string GetListPolicyName { get; set; } = "WaterSupervision.IsjProjectWhiteListReport";
    protected override string CreatePolicyName { get; set; } = "WaterSupervision.IsjProjectWhiteListReport.Create";
    protected override string UpdatePolicyName { get; set; } = "WaterSupervision.IsjProjectWhiteListReport.Update";
    protected override string DeletePolicyName { get; set; } = "WaterSupervision.IsjProjectWhiteListReport.Delete";
    private readonly IIsjProjectWhiteListReportRepository _repository;
    private bool flagCascadeId = true;
    public IsjProjectWhiteListReportAppService(
        IRepository<Company, Guid> companyRepository,
        IRepository<Contacter, Guid> contacterRepository,
        IRepository<Section, Guid> sectionRepository,
        CommonAppService commonAppService,
         IRepository<Project, Guid> projectRepository,
        IIsjProjectWhiteListReportRepository repository) : base(repository)
    {
        _repository = repository;
        _sectionRepository = sectionRepository;
        _projectRepository = projectRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
    }
    public async Task<PagedResultDto<IsjProjectWhiteListReportSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        // Paging, sorting and the read-policy check happen inside the base call, so only the shape
        // of each item changes here.
        var result = await base.GetListAsync(input);
        var itemDtos = ObjectMapper.Map<List<IsjProjectWhiteListReportDto>, List<IsjProjectWhiteListReportSelectDto>>(result.Items.ToList());
        // The total comes from the base result rather than from the mapped page, so paging totals
        // stay right when a page holds fewer items.
        return new PagedResultDto<IsjProjectWhiteListReportSelectDto>(result.TotalCount, itemDtos);
    }
    public async Task<PagedResultDto<IsjProjectWhiteListReportTableDto>> GetListTableAsync(GetInputDto input)
    {
        // Works like the select variant but maps the items into table rows.
        var result = await base.GetListAsync(input);
        var itemDtos = ObjectMapper.Map<List<IsjProjectWhiteListReportDto>, List<IsjProjectWhiteListReportTableDto>>(result.Items.ToList());
        return new PagedResultDto<IsjProjectWhiteListReportTableDto>(result.TotalCount, itemDtos);
    }

    public async Task<bool> ImportDataFromUploadTxt(IFormFile input)
    {
        // Import counts as a create, so the create policy is checked before the uploaded file is
        // read.
        await CheckCreatePolicyAsync();
        string moduleName = "WaterSupervision";
        string modelName = "IsjProjectWhiteListReport";
        // The library parses the upload using the module and model names, and OfType drops any
        // parsed object that is not a create DTO.
        List<CreateUpdateIsjProjectWhiteListReportDto> itemsList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateIsjProjectWhiteListReportDto>().ToList();
        bool Import = true;
        // If the parse yields no rows, the insert is skipped and the method still returns true.
        if (Import && itemsList.Count > 0)
            await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateIsjProjectWhiteListReportDto>, List<IsjProjectWhiteListReport>>(itemsList));
        return true;
    }
    public async Task<bool> IsjMatchSection() {
        // Update rights are required because this pass changes both report and section records.
        await CheckUpdatePolicyAsync();
        var query = await _repository.GetQueryableAsync();
        // All sections are loaded once and searched in memory, which avoids one query per report.
        var sectionList = (await _sectionRepository.GetListAsync()).ToList();
        foreach (var isj in query.ToList())
        {
            // A report without a project id cannot be paired and is left unchanged.
            if (isj.PrjId != null)
            {
                // If several sections share the project id, only the first one in list order is
                // used.
                var section = sectionList.FirstOrDefault(x => x.PrjId == isj.PrjId);
                if (section!=null)
                {
                    // Values flow both ways: the section number goes onto the report, and the
                    // report's status goes onto the section.
                    isj.SectionNumber = section.SectionNumber;
                    section.IsjStatus = isj.IsjStatus;
                }
            }
        }
        return true;
    }
}
