/*
 * Imports sections from an uploaded text file: a library parser turns the file into
 * CreateUpdateSectionDto rows, and rows whose BidSectionCode already appears earlier in the file
 * or in the stored table are dropped. The remaining rows get project fields filled by ProjectCode
 * and are inserted. The list oldsections is then reused to hold those inserted entities, and the
 * active follow-up pass copies FlagBidSection and names onto them and builds full names from the
 * project. Blocks guarded by false flags (company, contacter and property transforms) are skipped
 * as the flags stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Services;
using AutoMapper;
using Sylavex.ClassLibrary;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Sylavex.WaterSupervision.Sections.Dtos;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Companys.Dtos;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Contacters.Dtos;
using Sylavex.WaterSupervision;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Sylavex.WaterSupervision.Sections
{ 
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {
        [Volo.Abp.RemoteService(false)]
        public async Task<PagedResultDto<SectionDto>> ImportDataFromUploadTxtAsync(Microsoft.AspNetCore.Http.IFormFile input)
        {
            string moduleName = "WaterSupervision";
            string entityName = "Section";

            // OfType drops any parsed object that is not a CreateUpdateSectionDto, and ToList
            // materialises the rows once so every later pass reuses them.
            var items = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, entityName).OfType<CreateUpdateSectionDto>().ToList();
            var sections = new List<CreateUpdateSectionDto>();
            // All stored sections are loaded into memory so the duplicate check below can compare
            // codes without further queries.
            var oldsections = await _repository.GetListAsync();
            // Projects are materialised so each ProjectCode lookup runs in memory.
            var projects = (await _projectRepository.GetQueryableAsync()).ToList();
            var sectionUps = new List<Section>();


            var flagInsertSection = true;
            if (flagInsertSection)
            {
                foreach (var itemDto in items)
                {
                    // Only the first row per code survives: rows A, A, B with B already stored
                    // leave just the first A in sections.
                    var sectionsCreate = sections.Where(item => item.BidSectionCode == itemDto.BidSectionCode);
                    var sectionsUpdate = false;
                    // A code that already exists in the table marks the row as an update, which
                    // this block neither inserts nor changes.
                    if (oldsections.Where(item => item.BidSectionCode == itemDto.BidSectionCode).Count() > 0) sectionsUpdate = true;
                    if (sectionsCreate.Count() <= 0 && !sectionsUpdate) sections.Add(itemDto); //不重复的才添加
                }

                //附加项目信息
                foreach (var dto in sections)
                {
                    // The first project with a matching code wins; with no match the row keeps its
                    // imported project fields.
                    var projectDto = projects.FirstOrDefault(item => item.ProjectCode == dto.ProjectCode);
                    if (projectDto != null)
                    {
                        dto.ProjectID = projectDto.Id;
                        dto.ProjectNameShort = projectDto.ProjectNameShort;
                        dto.OwnerCompanyID = projectDto.OwnerCompanyID;
                        dto.OwnerContacterID = projectDto.OwnerContacterID;

                        // The project's owner information replaces whatever the file supplied for
                        // that row.
                        dto.OwnerCompanyInformation = projectDto.OwnerCompanyInformation;
                    }
                }

                // From here oldsections holds the newly inserted entities, not the earlier stored
                // list, and every later block works on it.
                oldsections = ObjectMapper.Map<List<CreateUpdateSectionDto>, List<Section>>(sections);
                await _repository.InsertManyAsync(oldsections);
            }

            // With flagTransform false, the whole company, contacter and update block is skipped.
            var flagTransform = false;
            if (flagTransform)
            {
                var contactors = (await _contacterRepository.GetQueryableAsync()).ToList();
                var companys = (await _companyRepository.GetQueryableAsync()).ToList();
                //自动构造单位、联系人（确保发文上传自动程序）
                var flagCompanyContacter = false;
                if (flagCompanyContacter) {
                    var contacterDtos = new List<CreateUpdateContacterDto>();
                    var companyDtos = new List<CreateUpdateCompanyDto>();
                    foreach (var sectionDto in items) {
                        //1 单位
                        var informList = new List<string>() { 
                            sectionDto.OwnerCompanyInformation,
                            sectionDto.InspectCompanyInformation,
                            sectionDto.BuildCompanyInformation
                        };
                        foreach (var dto in informList) {
                            if (string.IsNullOrEmpty(dto)) continue;
                            // Each information string is read by position as company/contact
                            // name/mobile.
                            string companyName = dto.Split('/')[0];
                            string contacterName = dto.Split('/')[1];
                            string contacterMob = dto.Split('/')[2];
                            if (!string.IsNullOrEmpty(companyName)) {
                                // Companies are matched by exact name; only names not yet stored
                                // are queued.
                                var company = companys.FirstOrDefault(item => item.CompanyName == companyName);
                                if (company == null) {
                                    var dtoNew = new CreateUpdateCompanyDto();
                                    dtoNew.CompanyName = companyName;
                                    companyDtos.Add(dtoNew);
                                }
                            }
                            //2 联系人
                            if (!string.IsNullOrEmpty(contacterMob)) {
                                // Contacters are matched by mobile number rather than by name.
                                var contacter = contactors.FirstOrDefault(item => item.ContacterMob == contacterMob);
                                if (contacter == null) {
                                    var dtoNew = new CreateUpdateContacterDto();
                                    dtoNew.ContacterName = contacterName;
                                    dtoNew.ContacterMob = contacterMob;
                                    // The combined field is rebuilt from the parts, e.g. "X/123".
                                    dtoNew.ContacterInformation = contacterName + "/" + contacterMob;
                                    contacterDtos.Add(dtoNew);
                                }
                            }
                        }
                    }
                    if (contacterDtos.Count > 0) await _contacterRepository.InsertManyAsync(
                        ObjectMapper.Map<List<CreateUpdateContacterDto>, List<Contacter>>(contacterDtos));
                    if (companyDtos.Count > 0) await _companyRepository.InsertManyAsync(
                        ObjectMapper.Map<List<CreateUpdateCompanyDto>, List<Company>>(companyDtos));
                }

                //2对已经插入合同段表数据进行业主号（监理号、施工号、质检号）解析
                var flagUpdate = true;
                if (flagUpdate) {
                    // The helper receives the sections, the parsed rows and the in-memory company
                    // and contacter lists.
                    UpdateInformationsFromImport(oldsections, items, companys, contactors);

                    if (sectionUps.Count > 0) {
                        await _repository.UpdateManyAsync(sectionUps);
                    }
                }
            }

            // This active pass runs on the entities just inserted.
            var flagDebugPropsName = true;
            if (flagDebugPropsName) {

                foreach (var secitem in oldsections)
                {
                    // The first parsed row with the same BidSectionCode supplies the values.
                    var select = items.Where(item => item.BidSectionCode == secitem.BidSectionCode).FirstOrDefault();
                    if (select != null)
                    {
                        var project = projects.Where(item => item.ProjectCode == select.ProjectCode).FirstOrDefault();

                        // The list holds the entity reference, so changes made after Add are
                        // visible through sectionUps too.
                        sectionUps.Add(secitem);
                        secitem.FlagBidSection = select.FlagBidSection;
                        // A section not flagged as a bid section has its names cleared.
                        if (secitem.FlagBidSection)
                        {
                            secitem.SectionName = select.SectionName;
                            secitem.SectionNameShort = select.SectionNameShort;
                        }
                        else {
                            secitem.SectionName = null;
                            secitem.SectionNameShort = null;
                        }


                        if (project != null)
                        {
                            secitem.ProjectID = project.Id;
                            secitem.ProjectNameShort = project.ProjectNameShort;
                            // Concatenation treats null as empty: ProjectName "Canal" with
                            // SectionName "Lot1" gives "CanalLot1", and with cleared names just
                            // "Canal".
                            secitem.FullSectionName = project.ProjectName + secitem.SectionName;
                            // Uses the ProjectNameShort assigned two lines above.
                            secitem.FullSectionNameShort = secitem.ProjectNameShort + secitem.SectionNameShort;
                        }

                    }
                }
            }

            // With flagDebugProps false, UpdateProp and its update call are skipped.
            var flagDebugProps = false;
            if (flagDebugProps) {

                oldsections = UpdateProp(oldsections, items);

                //更新合同段
                if (sectionUps.Count() > 0)
                {
                    await _repository.UpdateManyAsync(oldsections);
                }
            }

            // TotalCount is the number of new rows, and the items are the inserted entities mapped
            // back, including the name changes made in memory above.
            var result = new PagedResultDto<SectionDto>(
                  sections.Count(),
                  ObjectMapper.Map<List<Section>, List<SectionDto>>(oldsections)
              );
            return result;
        }

    }

}
