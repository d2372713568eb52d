/*
 * Bulk operations on Project records sit here alongside the standard CRUD service. A shared
 * library parses an uploaded text file into create DTOs. Rows whose ProjectName already exists, in
 * the database or earlier in the same upload, are dropped, and the rest are inserted and returned.
 * Private helpers copy selected fields or owner data from import rows onto projects matched by
 * ProjectNumber. A paged query combines cascade filtering, the free-text filter and JSON-encoded
 * multi-select options, and batch endpoints insert, update (named properties via reflection or a
 * full mapping) and delete lists of projects through the same repository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Sylavex.WaterSupervision.Projects
{
    public partial class ProjectAppService : CrudAppService<
            Project, //The Project entity
            ProjectDto, //Used to show Projects
            Guid, //Primary key of the Project entity
            GetInputDto, 
            CreateUpdateProjectDto, CreateUpdateProjectDto>, //Used to create/update a Project
        IProjectAppService
    {
        public async Task<PagedResultDto<ProjectDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            string moduleName = "WaterSupervision";
            string modelName = "Project";
            // The library returns untyped rows, and OfType keeps only the CreateUpdateProjectDto
            // ones, so rows of any other type are dropped without an error.
            List<CreateUpdateProjectDto> importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName)
                   .OfType<CreateUpdateProjectDto>().ToList();
            //过滤重复
            var itemDtos = new List<CreateUpdateProjectDto>();
            // Every existing project is loaded into memory once, so the name check below runs
            // against this list instead of querying once per row.
            var items = (await _repository.GetQueryableAsync().ConfigureAwait(false)).ToList();

            var flagDebugImport = true; 
            if (flagDebugImport)
            {
                foreach (var item in importList)
                {
                    // A row is kept only if its ProjectName appears neither among the rows kept so
                    // far nor in the database, so the first occurrence wins. For uploaded names A,
                    // A, B with B already stored, only the first A is inserted. Names are compared
                    // by exact string equality.
                    var result = itemDtos.Where(x => x.ProjectName == item.ProjectName);
                    if (result.Count() == 0 && !items.Any(x => x.ProjectName == item.ProjectName)) itemDtos.Add(item);
                }
                // From here on, items holds only the newly inserted projects, and that list, not
                // the whole table, is what the method maps and returns at the end.
                items = ObjectMapper.Map<List<CreateUpdateProjectDto>, List<Project>>(itemDtos);
                //导入数据基础信息
                await _repository.InsertManyAsync(items).ConfigureAwait(false);
            }

            //业主处理
            var flagOwnerInform = false;
            if (flagOwnerInform)
            {
                var contacterRepos = (await _contacterRepository.GetQueryableAsync().ConfigureAwait(false)).ToList();
                var companyRepos = (await _companyRepository.GetQueryableAsync().ConfigureAwait(false)).ToList();
                items = UpdateOwnerInform(items, importList, companyRepos, contacterRepos);
                if (items.Count > 0) await _repository.UpdateManyAsync(items).ConfigureAwait(false);
            }

            bool flagUpdate = false;  //偶尔单用 
            if (flagUpdate) { 
                items =   UpdateProp(items, importList);
                await _repository.UpdateManyAsync(items).ConfigureAwait(false);
            }

            List<ProjectDto> projectDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(items);
 
            // The total is the count of projects returned, with no paging applied.
            return new PagedResultDto<ProjectDto>(projectDtos.Count(), projectDtos);
        }
        //prop数据导入
        private List<Project> UpdateProp(List<Project> items, List<CreateUpdateProjectDto> importList)
        {
            // Each project takes the listed fields from the first import row with the same
            // ProjectNumber, and projects with no matching row are left unchanged. The list is
            // changed in place and the same instance is returned.
            foreach (var item in items)
            {
                var dto = importList.Where(x => x.ProjectNumber == item.ProjectNumber).FirstOrDefault();
                if (dto != null)
                {
                    item.ProjectType = dto.ProjectType;
                    item.ProjectBudgetary = dto.ProjectBudgetary;
                    item.SectionStatus = dto.SectionStatus;
                    item.WaterManagementInformationShort = dto.WaterManagementInformationShort;

                    item.SupervisingAuthorityInformation = dto.SupervisingAuthorityInformation;
                }
            }
            return items;
        }
        private async Task<bool> UpdateProjectNumber()
        {
            var query =  await _repository.GetQueryableAsync().ConfigureAwait(false);
            var sectionQuery =  await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
            var numbers = query.Where(x => x.ProjectNumber.Length == 7)
                .OrderByDescending(x => x.ProjectNumber);

            var num22 = numbers.Where(x => x.ProjectNumber.Contains("XM22"));
            var num23 = numbers.Where(x => x.ProjectNumber.Contains("XM23"));
            var num24 = numbers.Where(x => x.ProjectNumber.Contains("XM24"));
            var num25 = numbers.Where(x => x.ProjectNumber.Contains("XM25"));
            var num26 = numbers.Where(x => x.ProjectNumber.Contains("XM26"));

            query = query.Where(x=>x.ProjectNumber== null);
            query=query.OrderBy(x=>x.DateProjectApproval);
            DateTime startDate = new DateTime(2024, 1, 1);
            DateTime endDate   =new DateTime(2025,1,1);
            var first24 = num25.FirstOrDefault();
            foreach (var item in query)
            {
                item.ProjectNumber= SylavexClassLibrary.GenNumber(first24.ProjectNumber,"",2025);
                first24 = item;
            }
            return true;
        }
        private List<Project> ChangeProjectNumber(List<Project> items, List<CreateUpdateProjectDto> importList)
        {
            foreach (var item in items)
            {
                var dto = importList.Where(x => x.ProjectNumber == item.ProjectNumber).FirstOrDefault();
                item.ProjectNumber = dto.Remarks;
            }
            return items;
        }
        /// <summary>
        /// OwnerCompanyInformation on the matching import row is read as company/contact/mobile.
        /// The company is looked up by exact full CompanyName: on a hit its Id and short name are
        /// stored, and on a miss the text is cleared while OwnerCompanyID keeps its old value. The
        /// contact is found by mobile alone, and on a hit '/name/mobile' is appended. So 'C/N/M'
        /// with no stored company C but a contact with mobile M yields '/' plus that contact's name
        /// plus '/M'.
        /// </summary>
        private List<Project> UpdateOwnerInform(List<Project> items, List<CreateUpdateProjectDto> importList,
            List<Company> companyRepos, List<Contacter> contacterRepos)
        {
            foreach (var item in items)
            {
                var dto = importList.Where(x => x.ProjectNumber == item.ProjectNumber).FirstOrDefault();
                if (dto != null)
                {
                    if (!string.IsNullOrEmpty(dto.OwnerCompanyInformation))
                    {
                        //项目-导入-修改缺陷 SYLAVEX1219S1 用‘/’分开
                        var parts = dto.OwnerCompanyInformation.Split('/');
                        var companyName = parts[0];
                        // Missing trailing parts become empty strings, so 'C' alone sets only the
                        // company and skips the contact step; the middle part is never used for
                        // lookup.
                        var contacterName = parts.Length > 1 ? parts[1] : "";
                        var contacterMob = parts.Length > 2 ? parts[2] : "";

                        if (!string.IsNullOrEmpty(companyName))
                        {
                            var company = companyRepos.Where(x => x.CompanyName == companyName).FirstOrDefault();
                            if (company != null)
                            {
                                item.OwnerCompanyID = company.Id;
                                item.OwnerCompanyInformation = company.CompanyNameShort ;
                            }
                            else
                                item.OwnerCompanyInformation =  ""; 
                        }
                        if (!string.IsNullOrEmpty(contacterMob))
                        { 
                            var contacter = contacterRepos.Where(x => x.ContacterMob == contacterMob).FirstOrDefault();
                            if (contacter != null)
                            {
                                item.OwnerContacterID = contacter.Id;
                                item.OwnerCompanyInformation = item.OwnerCompanyInformation +"/"+ contacter.ContacterName + "/" +  contacter.ContacterMob;
                            }
                        }
                    }
                }
            }
            return items;
        }
        /// <summary>
        /// Dropdown selections arrive as a JSON string in SelectTypes. A blank string leaves every
        /// selection null, and malformed JSON throws from the deserializer. JSON property names
        /// must match the SelectTypesDto names, because the default serializer options are
        /// case-sensitive.
        /// </summary>
        public async Task<PagedResultDto<ProjectTableDto>> GetItemsBySelectOptions(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            var selectTypesDto = new SelectTypesDto();
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);

            if (selectTypesDto.RiskSourceBuilding != null)
            {
                // With zero or one value, the first value (null when the list is empty, giving no
                // filter) picks which sum must be positive, and any other value adds no filter.
                // With exactly two values, a project passes if either sum is positive, whatever
                // the values are. Three or more values add no filter.
                if (selectTypesDto.RiskSourceBuilding.Count() < 2)
                {
                    if (selectTypesDto.RiskSourceBuilding.FirstOrDefault() == "危大")
                        query = query.Where(x => x.DangerousProjectBuildingSum > 0);
                    else if (selectTypesDto.RiskSourceBuilding.FirstOrDefault() == "风险源")
                        query = query.Where(x => x.RiskSourceBuildingSum > 0);
                }
                else if (selectTypesDto.RiskSourceBuilding.Count() == 2)
                {
                    query = query.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
                }
            }

            // These are Dynamic LINQ string predicates with the list bound as @0, so a project
            // passes when its field equals any listed value; a null or empty list skips the
            // filter.
            if (selectTypesDto.SectionStatus?.Count > 0) query = query.Where("it.SectionStatus in @0 ", selectTypesDto.SectionStatus);
            if (selectTypesDto.WaterManagementInformationShort?.Count > 0) query = query.Where("it.WaterManagementInformationShort in @0 ", selectTypesDto.WaterManagementInformationShort);
            // A fixed order is set before counting and paging so that Skip and Take return
            // consistent pages. totalCount is taken before paging, so it is the full filtered
            // count rather than the page size.
            query = query.OrderBy("WaterManagementInformationShort").ThenBy("OwnerCompanyInformation");
            var totalCount = query.Count();
            var items = query                     
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount)
                    .ToList(); 
            var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectTableDto>>(items);
            return new PagedResultDto<ProjectTableDto>(totalCount, itemDtos);
        }

        /// <summary>
        /// This is the shape the SelectTypes JSON is read into; any list left null means its filter
        /// is not applied.
        /// </summary>
        private class SelectTypesDto
        {
            public List<string> SectionStatus { get; set; }
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string> RiskSourceBuilding { get; set; }
        }

        /// <summary>
        /// Every DTO is inserted as given, with none of the name checks the file import applies,
        /// and the inserted projects are returned with their count.
        /// </summary>
        public async Task<PagedResultDto<ProjectDto>> PostList(List<CreateUpdateProjectDto> input)
        {
            var items = ObjectMapper.Map<List<CreateUpdateProjectDto>, List<Project>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(items);
            return new PagedResultDto<ProjectDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// This method is marked not to be exposed as a remote service. With Props set, each DTO is
        /// found by Id when FlagGuid is true and by ProjectNumber otherwise, and only the named
        /// properties are copied. With Props null, DTOs are matched by Id alone and mapped in full.
        /// DTOs without a match are skipped, and one query runs per DTO.
        /// </summary>
        [Volo.Abp.RemoteService(false)]
        public async Task<PagedResultDto<ProjectDto>> PutList(PutListDto input)
        {
            var changeProps = input.Props;
            var dtos = input.Dtos;
            var changeList = new List<Project>();

            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            if (changeProps != null)
            {
                var type = typeof(Project);
                var dtotype = typeof(ProjectDto); 
                var updatetype = typeof(CreateUpdateProjectDto);
                foreach (var item in dtos)
                {
                    Project select;
                    if (input.FlagGuid)
                        select = query.Where(x => x.Id == item.Id).FirstOrDefault();
                    else
                        select = query.Where(x => x.ProjectNumber == item.ProjectNumber).FirstOrDefault();
                     
                    if (select != null)
                    {
                        // A project is queued for update as soon as it is found, even if no
                        // property gets copied, so an empty Props array still sends the matched
                        // projects to UpdateManyAsync.
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop); 
                            // A name is copied only if it is a public property on ProjectDto and
                            // on CreateUpdateProjectDto and a property with a public setter on
                            // Project. Names are matched case-sensitively, and unknown names are
                            // skipped silently. The value is set as read, so the two properties
                            // need compatible types.
                            if (propinfo != null && dtopropinfo != null
                                && propinfo.SetMethod != null && propinfo.SetMethod.IsPublic
                                && updatetype.GetProperty(prop) != null)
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
                    var change = query.Where(x => x.Id == dto.Id).FirstOrDefault();
                    if (change != null)
                    {
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            } 
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(changeList);
            return new PagedResultDto<ProjectDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// This is the request body for PutList: a null Props selects the full-mapping path, and
        /// FlagGuid matters only when Props is set.
        /// </summary>
        public class PutListDto
        {
            public List<ProjectDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
            public List<PutDataDto> PutData { get; set; }
        }
        /// <summary>
        /// Projects are built from the DTOs by mapping, not loaded from the repository, and passed
        /// straight to DeleteManyAsync; true is returned once that call completes.
        /// </summary>
        public async Task<bool> DeleteList(List<ProjectDto> input)
        {
            var items = ObjectMapper.Map<List<ProjectDto>, List<Project>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }
    }
}
