using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RectificationNotices.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Tokenizer;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Sylavex.WaterSupervision.RectificationNotices
{
    [Authorize(WaterSupervisionPermissions.RectificationNotice.Default)]

    public class RectificationNoticeAppService : CrudAppService<RectificationNotice, RectificationNoticeDto, Guid, GetInputDto, CreateUpdateRectificationNoticeDto, CreateUpdateRectificationNoticeDto>, IRectificationNoticeAppService
    {
        private readonly IRectificationNoticeRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private CommonAppService _commonAppService;

        #region 权限
        protected override string GetPolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Default;
        protected override string GetListPolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Default;
        protected override string CreatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Create;
        protected override string UpdatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Update;
        protected override string DeletePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Delete;
        #endregion

        /// <summary>
        /// 根据用户级联关系获取能看到的数据
        /// </summary>
        private bool flagCascadeId = true;

        public RectificationNoticeAppService(
            IRepository<Company, Guid> companyRepository
            , IRepository<Contacter, Guid> contacterRepository
            , CommonAppService commonAppService
            , IRepository<Project, Guid> projectRepository
            , IRepository<Section, Guid> sectionRepository
            , IRectificationNoticeRepository repository) : base(repository)
        {
            this._repository = repository;
            this._projectRepository = projectRepository;
            this._sectionRepository = sectionRepository;
            this._companyRepository = companyRepository;
            this._contacterRepository = contacterRepository;
            this._commonAppService = commonAppService;
        }

        public async override Task<PagedResultDto<RectificationNoticeDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            if (input.Sorting.IsNullOrWhiteSpace()) input.Sorting = "RectificationNoticeNumber DESC";
            query = query.OrderBy(input.Sorting);
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(items);
            return new PagedResultDto<RectificationNoticeDto>(totalCount, itemDtos);
        }
        public async Task<PagedResultDto<RectificationNoticeSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNoticeSelectDto>>(result.Items.ToList());
            return new PagedResultDto<RectificationNoticeSelectDto>(result.TotalCount, itemDtos);
        }
        public async Task<PagedResultDto<RectificationNoticeTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNoticeTableDto>>(result.Items.ToList());
            return new PagedResultDto<RectificationNoticeTableDto>(result.TotalCount, itemDtos);
        }
        private static IQueryable<RectificationNotice> FilterByInputFilter(IQueryable<RectificationNotice> query, string? inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter)) return query;
            //自定义过滤
            string[] propNames = {
                        "RectificationNoticeNumber",
                        "RectificationNoticeName"
                    };
            var expression = LambdaExpressionBuilder.GetCommonFilterExpression<RectificationNotice>(propNames, inputFilter);

            query = query.Where(expression);

            return query;
        }

        public async Task<PagedResultDto<RectificationNoticeDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            var moduleName = "WaterSupervision";
            var modelName = "RectificationNotice";

            var itemDtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateRectificationNoticeDto>().ToList();

            var flagDebug = true;//保存数据库测试指示变量
            if (flagDebug && itemDtos.Count > 0)
            {
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNotice>>(itemDtos)).ConfigureAwait(false);
            }
            //字段转换，对不同的name变成同一名称，如数据库与相应
            var newlist = ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNoticeDto>>(itemDtos);
            return new PagedResultDto<RectificationNoticeDto>(newlist.Count(), newlist);
        }

        /// <summary>
        /// 使用后台调用接口批量刷新
        /// </summary>
        /// <returns></returns>
        public Task<bool> RefreshAllAsync()
        {
            throw new NotImplementedException();
        }
        public Task<FileResult> GetExportFile(GetInputDto input, DateTime? startDate = null, DateTime? endDate = null)
        {
            throw new NotImplementedException();
        }
        public Task<FileResult> GetExportClassification(DateTime? startDate = null, DateTime? endDate = null)
        {
            throw new NotImplementedException();
        }
        public Task<bool> Refresh(Guid id)
        {
            throw new NotImplementedException();
        }
        public async Task<PagedResultDto<RectificationNoticeDto>> PostList(List<CreateUpdateRectificationNoticeDto> input)
        {
            var items = ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNotice>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(items);
            return new PagedResultDto<RectificationNoticeDto>(itemDtos.Count, itemDtos);
        }
        public class PutListDto
        {
            public List<RectificationNoticeDto> Dtos { get; set; }
            public string[]? Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        public async Task<PagedResultDto<RectificationNoticeDto>> PutList(PutListDto input)
        {
            var changeProps = input.Props;
            var dtos = input.Dtos;
            var changeList = new List<RectificationNotice>();
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            if (changeProps != null)
            {
                var type = typeof(RectificationNotice);
                var dtotype = typeof(RectificationNoticeDto);
                foreach (var item in dtos)
                {
                    RectificationNotice? select = null;
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.RectificationNoticeNumber == item.RectificationNoticeNumber);
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            if (propinfo != null && dtopropinfo != null)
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

            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(changeList);
            return new PagedResultDto<RectificationNoticeDto>(itemDtos.Count, itemDtos);
        }
        public async Task<bool> DeleteList(List<RectificationNoticeDto> input)
        {
            var items = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNotice>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }
    }
}
