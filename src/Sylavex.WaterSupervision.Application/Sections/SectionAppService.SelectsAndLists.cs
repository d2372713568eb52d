/*
 * Serves section lists and batch operations. GetItemsBySelectOptions reads optional filters from
 * the JSON text in input.SelectTypes into the private SelectTypesDto. It narrows the section query
 * by cascade ids, free text, building risk, status and managing unit, then counts, pages and maps
 * the rows to SectionTableDto. GetAgentSelect builds a SelectTypesDto from two plain arguments and
 * passes it, serialized, to GetListSelectAsync. PutMatchIsjList turns an uploaded text file into a
 * status-only PutList call, and PostIsjListMatchStatus pairs incoming DTOs with stored sections by
 * IsjPrjId.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections.Dtos;
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.CommonService;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Users;
using Volo.Abp.Identity;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;

using Volo.Abp.Domain.Repositories;
using Volo.Abp.Caching;
using Microsoft.Extensions.Caching.Distributed;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.Hazards;
using Microsoft.AspNetCore.Http;

namespace Sylavex.WaterSupervision.Sections
{
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {
        public async Task<PagedResultDto<SectionTableDto>> GetItemsBySelectOptions(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync();
            SelectTypesDto selectTypesDto = new SelectTypesDto();
            // Blank SelectTypes leaves every list of the new SelectTypesDto null, so none of the
            // select filters below apply; default System.Text.Json options match property names
            // case-sensitively.
            if (!String.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            query = await _commonAppService.FilterByCascadeIds<Section>(query, flagCascadeId);
            query = FilterByInputFilter(query, input.Filter);


            //质量及安全            
            if (selectTypesDto.RiskSourceBuilding != null)
            {
                // With zero or one entry, only "危大" (DangerousProjectBuildingSum > 0) or "风险源"
                // (RiskSourceBuildingSum > 0) adds a condition; an empty list or any other value
                // leaves the query as it is. Exactly two entries, whatever they are, keep sections
                // with either sum above zero.
                if (selectTypesDto.RiskSourceBuilding.Count() < 2)
                    if (selectTypesDto.RiskSourceBuilding.FirstOrDefault() == "危大")
                        query = query.Where(x => x.DangerousProjectBuildingSum > 0);
                    else if (selectTypesDto.RiskSourceBuilding.FirstOrDefault() == "风险源")
                        query = query.Where(x => x.RiskSourceBuildingSum > 0);
                if (selectTypesDto.RiskSourceBuilding.Count() == 2)
                {
                    query = query.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
                }
            }
            // The Dynamic LINQ "in @0" keeps rows whose value is in the list, and empty lists are
            // skipped; for example ["在建","长期停工"] keeps sections with either status.
            if (selectTypesDto.SectionStatus != null && selectTypesDto.SectionStatus.Count() > 0) query = query.Where("it.SectionStatus in @0 ", selectTypesDto.SectionStatus);
            if (selectTypesDto.WaterManagementInformationShort != null && selectTypesDto.WaterManagementInformationShort.Count() > 0) query = query.Where("it.WaterManagementInformationShort in @0 ", selectTypesDto.WaterManagementInformationShort);
            // Paging below relies on this order: managing unit first, then owner company text.
            query = query.OrderBy("WaterManagementInformationShort").ThenBy("OwnerCompanyInformation");
            // The count is taken before paging, so it covers every match: with 37 matches,
            // SkipCount 20 and MaxResultCount 10, rows 21 to 30 come back with a total of 37.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<Section>, List<SectionTableDto>>(items);
            return new PagedResultDto<SectionTableDto>(totalCount, itemDtos);
        }
        /// <summary>
        /// Blank filter text returns the query unchanged; otherwise LambdaExpressionBuilder builds
        /// one predicate from the text over Id, SectionNumber, FullSectionName and
        /// FullSectionNameShort.
        /// </summary>
        private static IQueryable<Section> FilterByInputFilter(IQueryable<Section> query, string inputFilter)
        {
            if (String.IsNullOrWhiteSpace(inputFilter))
                return query;
            string[] PropertyNames = { "Id", "SectionNumber", "FullSectionName", "FullSectionNameShort" };
            Expression<Func<Section, Boolean>> filterExpression = LambdaExpressionBuilder.GetCommonFilterExpression<Section>(PropertyNames, inputFilter);
            query = query.Where(filterExpression);
            return query;
        }

        /// <summary>
        /// The create policy is checked before any mapping; all sections go in one InsertManyAsync,
        /// and the total equals the input count.
        /// </summary>
        public async Task<PagedResultDto<SectionDto>> PostList(List<CreateUpdateSectionDto> input)
        {
            await CheckCreatePolicyAsync();
            var items = ObjectMapper.Map<List<CreateUpdateSectionDto>, List<Section>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(items);
            return new PagedResultDto<SectionDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Checks the delete policy, then deletes the mapped entities in one call; true comes back
        /// only if no exception was thrown.
        /// </summary>
        public async Task<bool> DeleteList(List<SectionDto> input)
        {
            await CheckDeletePolicyAsync();
            var items = ObjectMapper.Map<List<SectionDto>, List<Section>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// OfType drops any imported row that is not a CreateUpdateSectionDto, and rows with an
        /// empty SectionStatus are left out, so only rows with a status reach PutList.
        /// </summary>
        public async Task<PagedResultDto<SectionDto>> PutMatchIsjList(IFormFile input)
        {
            var moduleName = "WaterSupervision";
            var modelName = "Section";
            var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateSectionDto>().ToList();
            var itemDtos = importList.Where(x => !string.IsNullOrEmpty(x.SectionStatus)).ToList();
            bool flagPutProp = false;
#pragma warning disable CS0162 // 检测到无法访问的代码
            if (flagPutProp) itemDtos = importList;
#pragma warning restore CS0162 // 检测到无法访问的代码
            var inputdata = new PutListDto()
            {
                Dtos = ObjectMapper.Map<List<CreateUpdateSectionDto>, List<SectionDto>>(itemDtos),
                Props = new string[] { "SectionStatus" },
                FlagGuid = false,
            };
            return await PutList(inputdata).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one lookup per input item and copies the stored SectionNumber and Id onto the
        /// incoming DTO itself; unmatched items are dropped, so 5 inputs with 3 matches give a
        /// total of 3.
        /// </summary>
        public async Task<PagedResultDto<SectionDto>> PostIsjListMatchStatus(List<SectionDto> input)
        {
            List<SectionDto> dtos = new List<SectionDto>();
            var query = await _repository.GetQueryableAsync();
            foreach (var dto in input)
            {
                var result = query.FirstOrDefault(x => x.IsjPrjId == dto.IsjPrjId);
                if (result != null)
                {
                    dto.SectionNumber = result.SectionNumber;
                    dto.Id = result.Id;
                    dtos.Add(dto);
                }
            }
            int totalCount = dtos.Count();
            return new PagedResultDto<SectionDto>(totalCount, dtos);
        }
        /// <summary>
        /// The shape of the SelectTypes JSON; a null or empty list adds no condition for that
        /// field.
        /// </summary>
        private class SelectTypesDto
        {
            public List<string> SectionStatus { get; set; }
            public List<string> WaterManagementInformationShort { get; set; }
            public List<string>? RiskSourceBuilding { get; set; }
        }
        /// <summary>
        /// Anonymous select of up to 500 sections. "停工" becomes the stored status "长期停工"; "全市"
        /// expands to "市" plus the eleven districts, "市管" to "市", and any other value, such as
        /// "福田", is used as the only managing unit.
        /// </summary>
        [AllowAnonymous]
        public async Task<PagedResultDto<SectionSelectDto>> GetAgentSelect(string SectionStatus = "在建", string WaterManagementInformationShort = "市管")
        {
            if (SectionStatus == "停工") SectionStatus = "长期停工";
            SelectTypesDto selectTypesDto = new SelectTypesDto
            {
                SectionStatus = new List<string>(1) { SectionStatus }
            };
            if (WaterManagementInformationShort == "全市")
                selectTypesDto.WaterManagementInformationShort = new List<string>(12) { "市", "福田", "罗湖", "南山", "盐田", "宝安", "龙岗", "龙华", "坪山", "光明", "大鹏", "深汕" };
            else if (WaterManagementInformationShort == "市管")
                selectTypesDto.WaterManagementInformationShort = new List<string>(1) { "市" };
            else selectTypesDto.WaterManagementInformationShort = new List<string>(1) { WaterManagementInformationShort };
            var input = new GetInputDto();
            input.MaxResultCount = 500;
            input.SelectTypes = JsonSerializer.Serialize(selectTypesDto);
            // ABP's CRUD base skips its list permission check when this name is null; the change
            // stays on this service instance.
            GetListPolicyName = null; //匿名访问
            var data = await GetListSelectAsync(input).ConfigureAwait(false);
            return data;
        }
        public class SectionNumberDto
        {
            public Guid Id { get; set; }
            public string FullSectionNameShort { get; set; }
            public string SectionNumber { get; set; }
            public Guid? IsjPrId { get; set; }
        }
        /// <summary>
        /// Input of PutList: Dtos are the rows and Props the property names to put; PutMatchIsjList
        /// passes only "SectionStatus".
        /// </summary>
        public class PutListDto
        {
            public List<SectionDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }
    }
}
