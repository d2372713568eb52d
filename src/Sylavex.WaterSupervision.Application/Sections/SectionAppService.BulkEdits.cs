using AutoMapper.Internal.Mappers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Sections.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.Sections
{
    public partial class SectionAppService : CrudAppService<Section, SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
    {


        /// <summary>
        /// list表格按钮方法 类型一
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionDto>> ImportExcel(IFormFile input)
        {
            // Requires Update, because this import only changes existing sections. Rows whose
            // SectionNumber is not found are ignored.
            await CheckUpdatePolicyAsync();
            //临时增加的
            var moduleName = "WaterSupervision";
            var modelName = "Section";

            // All sections are loaded once and each imported row is matched in memory.
            var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName)
                .OfType<CreateUpdateSectionDto>()
                .ToList();


            // 获取数据库中的所有数据
            var sections = await _repository.GetListAsync();

            // 设置一个特定的日期
            var specificDate = new DateTime(2023, 12, 30);


            // 创建一个新的 Section 列表
            List<Section> updatedSections = new();

            // 遍历输入的每个 dto
            foreach (var dto in importList)
            {
                // 在数据库中查找与 dto.SectionNumber 相同的 Section
                var section = sections.Where(x => dto.SectionNumber == x.SectionNumber).FirstOrDefault();
                // 如果找到了 Section
                if (section != null)
                {
                    //修改section
                    section.SectionSumAmountAlreadyCurrent = dto.SectionSumAmountAlreadyCurrent;
                    // These amount and progress fields are overwritten from the file even when the
                    // file value is null or zero.
                    section.SectionSumAmountAlready = dto.SectionSumAmountAlready;
                    section.SectionProgress = dto.SectionProgress;
                    section.WhiteListTotalNumber = dto.WhiteListTotalNumber;
                    section.SectionSumAmountMonth = dto.SectionSumAmountMonth;

                    // Status changes only when the file gives a non-empty value that differs from
                    // the current one. Each such change stamps the same fixed date on acceptance
                    // or completion, so reimporting an unchanged status keeps the existing date.
                    if (!string.IsNullOrEmpty(dto.SectionStatus)&& section.SectionStatus!=dto.SectionStatus)
                    {
                        if (dto.SectionStatus == "已验收")
                        {
                            section.DateSectionAcceptance= specificDate;
                        }
                        if (dto.SectionStatus == "已完工")
                        {
                            section.DateSectionComplete = specificDate;
                        }
                        section.SectionStatus = dto.SectionStatus;                       

                    }

                    // Only matched sections are updated and returned.
                    updatedSections.Add(section);

                }
            }
            // 更新数据库中的记录
            await _repository.UpdateManyAsync(updatedSections);   
            var itemDtos = new List<SectionDto>(ObjectMapper.Map<List<Section>, List<SectionDto>>(updatedSections));


            return new PagedResultDto<SectionDto>(itemDtos.Count(), itemDtos);
        }



        /// <summary>
        /// 增加一些list表格数据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionDto>> PostListGuid(List<CreateUpdateSectionDto> input)
        {
            await CheckCreatePolicyAsync();
            var model = ObjectMapper.Map<List<CreateUpdateSectionDto>, List<Section>>(input);
            await _repository.InsertManyAsync(model);
            var dto = ObjectMapper.Map<List<Section>, List<SectionDto>>(model);
            return new PagedResultDto<SectionDto>(dto.Count, dto);
        }
        /// <summary>
        /// 修改一些list表格数据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionDto>> PutList(PutListDto input)
        {
            // Props set: each DTO is looked up by Id or by SectionNumber, depending on FlagGuid,
            // and only the named properties are copied. Props null: lookup is by Id only and the
            // whole DTO is mapped.
            await CheckUpdatePolicyAsync();

            var p = input.Props;

            var dtos = input.Dtos;
            var entities = await _repository.GetQueryableAsync();
            var models = new List<Section>();

            if (p != null)
            {

                Type sectionType = typeof(Section);
                Type sectionDtoType = typeof(SectionDto);
                Type updatableType = typeof(CreateUpdateSectionDto);

                foreach (var item in dtos)
                {

                    //根据guid
                    Section model;
                    if (input.FlagGuid == true)
                    {
                        model = entities.FirstOrDefault(x => x.Id == item.Id);
                    }
                    else
                    {
                        // If several sections share a number, only the first match is changed.
                        model = entities.FirstOrDefault(x => x.SectionNumber == item.SectionNumber);
                    }

                    if (model != null)
                    {
                        models.Add(model);
                        foreach (string propName in p)
                        {

                            PropertyInfo modelProperty = sectionType.GetProperty(propName);
                            PropertyInfo itemProperty = sectionDtoType.GetProperty(propName);
                            // A property is copied only if it exists on Section, SectionDto and
                            // CreateUpdateSectionDto and is writable on Section. Any other name is
                            // skipped silently.
                            if (modelProperty != null && itemProperty != null
                                && modelProperty.CanWrite
                                && updatableType.GetProperty(propName) != null)
                            {

                                object value = itemProperty.GetValue(item);
                                // The value is assigned without conversion, so the property types
                                // must match.
                                modelProperty.SetValue(model, value);
                            }

                        }
                    }

                }

            }
            else
            {

                // Rows with no matching Id are left out of both the update and the response.
                foreach (var item in dtos)
                {

                    //根据guid
                    var model = entities.FirstOrDefault(x => x.Id == item.Id);
                    if (model != null)
                    {
                        ObjectMapper.Map(item, model);
                        models.Add(model);
                    }

                }
            }



            // One call updates all matched rows. An empty list gives an empty result.
            await _repository.UpdateManyAsync(models);

            var dto = ObjectMapper.Map<List<Section>, List<SectionDto>>(models);
            return new PagedResultDto<SectionDto>(dto.Count, dto);

        }


        /// <summary>
        /// 通用修改list方法
        /// </summary>
        /// <param name="input">更新SectionStatus</param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionDto>> ImportExcelStatus(IFormFile input)
        {

            // There is no permission check here; the Update check happens inside PutList.
            var moduleName = "WaterSupervision";
            var modelName = "Section";

            var importDtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName)
                .OfType<CreateUpdateSectionDto>()
                .ToList();

            // Rows with an empty status are dropped so that a blank cell cannot clear a stored
            // status.
            var itemDtos = importDtos.Where(x => !string.IsNullOrEmpty(x.SectionStatus)).ToList();

            // 如果允许更新空数据,itemDtos为全部数据，否则只取有标段状态的数据
            bool flagPutProp = false;
            // flagPutProp is false, so this replacement does not run.
            if (flagPutProp == true) itemDtos = importDtos;

            // Sections are matched by SectionNumber and only SectionStatus is copied. Unlike
            // ImportExcel, no acceptance or completion dates are set.
            PutListDto inputdata = new()
            {
                Dtos = ObjectMapper.Map<List<CreateUpdateSectionDto>, List<SectionDto>>(itemDtos),
                Props = new string[]{ "SectionStatus"} ,
                FlagGuid=false,//不根据Id


            };


            return await PutList(inputdata);

        }


    }
}
