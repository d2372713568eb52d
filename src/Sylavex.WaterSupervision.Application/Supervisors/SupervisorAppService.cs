/*
 * Provides create, read, update and delete operations for supervisor records on top of the ABP
 * CrudAppService base, with a policy name gating each kind of operation. GetListAsync takes a
 * queryable from the supervisor repository, narrows it with a text filter over four columns, sorts
 * by a dynamic sort string and pages it. The select and table list methods reuse that result and
 * only remap the page items to other DTO shapes. The bulk methods insert from an uploaded text
 * file or a posted list, update a batch either property by property through reflection or by whole
 * mapping, and delete a mapped list, each checking the matching create, update or delete policy
 * before touching the repository.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Linq;
using Sylavex.WaterSupervision.Sections.Dtos;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Sylavex.ClassLibrary;
using Microsoft.AspNetCore.Http;
using Sylavex.WaterSupervision.Supervisors.Dtos;
using Volo.Abp.Domain.Repositories;
using System.Collections.Generic;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using System.Reflection;






namespace Sylavex.WaterSupervision.Supervisors
{
    /// <summary>
    /// 项目主管单位应用服务
    /// </summary>
    [Authorize("WaterSupervision.Supervisor")]
    public class SupervisorAppService : CrudAppService<Supervisor, SupervisorDto, Guid, GetInputDto, CreateUpdateSupervisorDto, CreateUpdateSupervisorDto>, ISupervisorAppService
    {

        /// <summary>
        /// Also passed to the base class; used here for the queryable and for the bulk insert,
        /// update and delete calls.
        /// </summary>
        private readonly ISupervisorRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;

        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;

        private CommonAppService _commonAppService;

        /// <summary>
        /// 主管部门权限验证
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.Supervisor";
        /// <summary>
        /// Get and list share the read policy, while create, update and delete each need their own
        /// sub-policy; the base CRUD methods and the bulk methods below are checked against these
        /// values.
        /// </summary>
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.Supervisor";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.Supervisor.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Supervisor.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.Supervisor.Delete";

        /// <summary>
        /// //判断编辑删除主表时是否需要级联编辑删除分区节点
        /// </summary>

        bool flagCascadeId = false;




        /// <summary>
        /// 构造
        /// </summary>
        public SupervisorAppService(
            IRepository<Company, Guid> companyRepository
            , IRepository<Contacter, Guid> contacterRepository
            , CommonAppService commonAppService
            , IRepository<Project, Guid> projectRepository
            , IRepository<Section, Guid> sectionRepository
            , ISupervisorRepository repository) : base(repository)
        {
            _repository = repository;
            _projectRepository=projectRepository;
            _sectionRepository=sectionRepository;

            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _commonAppService = commonAppService;
        }



        /// <summary>
        /// 获取资源列表
        /// </summary>
        /// <returns></returns>
        public override async Task<PagedResultDto<SupervisorDto>> GetListAsync(GetInputDto input)
        {
            //异步方式获取查询接口
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);


            //查询赋值
            query = FilterByInputFilter(query, input.Filter);


            //默认排序
            if (input.Sorting.IsNullOrWhiteSpace())
                input.Sorting = nameof(Supervisor.SupervisorNumber) + " DESC";
            //动态排序
            query = query.OrderBy(input.Sorting);

            //计算总数
            var totalCount = query.Count();
            //动态分页
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            //数据映射
            var itemDtos = ObjectMapper.Map<List<Supervisor>, List<SupervisorDto>>(items);


            //返回类型
            return new PagedResultDto<SupervisorDto>(totalCount, itemDtos);

        }


        /// <summary>
        /// 查询单一内容
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupervisorSelectDto>> GetListSelectAsync(GetInputDto input)
        {

            // Reuses the full list pipeline, so the select list gets the same filter, the default
            // sort by SupervisorNumber descending and the same paging.
            var result = await GetListAsync(input).ConfigureAwait(false);

            // The cast relies on GetListAsync building Items as a List<SupervisorDto>; the mapped
            // list keeps the page's order and length.
            var itemDtos = ObjectMapper.Map<List<SupervisorDto>, List<SupervisorSelectDto>>((List<SupervisorDto>)result.Items);


            // TotalCount is the filtered count before paging, not the number of items on this
            // page, so the client can keep paging.
            return new PagedResultDto<SupervisorSelectDto>(result.TotalCount, itemDtos);
        }

        /// <summary>
        /// 查询页面数据表类型
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupervisorTableDto>> GetListTableAsync(GetInputDto input)
        {

            // Same pipeline as the select variant; only the output DTO shape differs.
            var result = await GetListAsync(input).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<SupervisorDto>, List<SupervisorTableDto>>((List<SupervisorDto>)result.Items);

            return new PagedResultDto<SupervisorTableDto>(result.TotalCount, itemDtos);
        }









        /// <summary>
        /// 筛选查询
        /// </summary>
        /// <param name="query"></param>
        /// <param name="inputFilter"></param>
        /// <returns></returns>
        static IQueryable<Supervisor> FilterByInputFilter(IQueryable<Supervisor> query, string inputFilter)
        {

            // A null, empty or whitespace filter returns the query untouched, so no Where clause
            // is added.
            if (string.IsNullOrWhiteSpace(inputFilter)) return query;

            // Column names are passed to the builder as strings, and nameof keeps them checked
            // against the entity's properties at compile time.
            string[] columnNames = [
                nameof(Supervisor.Id),
                nameof(Supervisor.SupervisorName),
                nameof(Supervisor.CompanyName),
                nameof(Supervisor.SupervisorMob),
                ];
            Expression<Func<Supervisor, bool>> exp = LambdaExpressionBuilder.GetCommonFilterExpression<Supervisor>(columnNames, inputFilter);

            // The predicate joins the query before sorting, counting and paging in GetListAsync,
            // so the total count reflects the filter.
            query = query.Where(exp);
            return query;
        }

        /// <summary>
        /// 导入数据通用方法
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupervisorDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            // Import counts as creation, so it needs the create policy, and the check runs before
            // the file is read.
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            // nameof yields the plain names of the namespace segment and the entity, which are
            // passed to the library as the module and model names.
            string moduleName = nameof(WaterSupervision);
            string modelName = nameof(Supervisor);
            var data = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName);


            // OfType keeps only CreateUpdateSupervisorDto instances and drops anything else the
            // parser returned, so an unexpected result gives a shorter or empty list rather than a
            // cast error.
            var itemsList = data.OfType<CreateUpdateSupervisorDto>().ToList();

            var flagDebug = true;
            // An empty list skips the insert, so an upload with no usable rows writes nothing.
            if (flagDebug && itemsList.Count > 0)
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSupervisorDto>, List<Supervisor>>(itemsList)).ConfigureAwait(false);

            // The returned DTOs are mapped from the uploaded DTOs, not from the inserted entities.
            List<SupervisorDto> itemDtos = ObjectMapper.Map<List<CreateUpdateSupervisorDto>, List<SupervisorDto>>(itemsList);
            return new PagedResultDto<SupervisorDto>(itemDtos.Count(), itemDtos);

        }


        /// <summary>
        /// Post 方式批量新增
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupervisorDto>> PostList(List<CreateUpdateSupervisorDto> input)
        {
            // Bulk insert needs the same create policy as a single create.
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            List<Supervisor> items = ObjectMapper.Map<List<CreateUpdateSupervisorDto>, List<Supervisor>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);

            // Mapped from the entities after insertion, unlike the import path, which maps from
            // the input DTOs.
            List<SupervisorDto> itemDtos = ObjectMapper.Map<List<Supervisor>, List<SupervisorDto>>(items);
            return new PagedResultDto<SupervisorDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Request body for PutList: each DTO carries both the match key and the new values, Props
        /// picks which properties to copy, and FlagGuid picks the match key, but only when Props is
        /// given.
        /// </summary>
        public class PutListDto
        {
            public List<SupervisorDto> Dtos { get; set; }

            /// <summary>
            /// 可变属性名称列表
            /// </summary>
            public string[] Props { get; set; }
            /// <summary>
            /// 逻辑参数，确定匹配的主键
            /// </summary>
            public bool FlagGuid { get; set; }
        }

        /// <summary>
        /// Put 方式批量修改
        /// Props 可选属性
        /// 匹配键由 FlagGuid 逻辑参数确定 Guid Id(true) 业务参数Id（false）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupervisorDto>> PutList(PutListDto input)
        {
            // Bulk update needs the same update policy as a single update.
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeProps = input.Props; // 可变属性名称列表
            var dtos = input.Dtos; // 输入的dtos

            // 异步方式获取查询接口
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // 修改的结果
            List<Supervisor> changeList = new List<Supervisor>(); //打包集合
            //单一参数修改
            if (changeProps != null)  //赋值单一字段
            {
                // 获取修改类的类型
                var type = typeof(Supervisor);
                var dtotype = typeof(SupervisorDto);
                // 修改内容
                foreach (var item in dtos)
                {
                    Supervisor select = null;

                    // True matches by entity Id; false matches by SupervisorNumber, and
                    // FirstOrDefault takes the first row when several share that number.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.SupervisorNumber == item.SupervisorNumber);
                    // DTOs with no matching row are skipped without error, so the returned list
                    // can be shorter than the input.
                    if (select != null)
                    {
                        // Added before any property is copied, so a matched row is updated and
                        // returned even when none of the listed properties applies.
                        changeList.Add(select);
                        foreach (string prop in changeProps) // 属性名称列表
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // A property is copied only when that exact name exists on the entity,
                            // on SupervisorDto and on CreateUpdateSupervisorDto; a name missing
                            // from any of the three, such as a misspelt one, is skipped.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateSupervisorDto).GetProperty(prop) != null)
                            {

                                // The value is set as is through reflection, so if the DTO
                                // property's type cannot be assigned to the entity property,
                                // SetValue throws.
                                var value = dtopropinfo.GetValue(item);
                                // 设置值
                                propinfo.SetValue(select, value);
                            }

                        }
                    }


                }

            }
            else //从映射中更新ObjectMapper
            {

                // Without Props, matching is always by Id whatever FlagGuid says, and the whole
                // DTO is mapped onto the loaded entity.
                foreach (var dto in dtos)
                {
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {

                        // Maps into the existing entity instance instead of creating a new one, so
                        // the update targets the row that was loaded.
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            }



            // One bulk update covers both branches; the list is empty when nothing matched.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

            List<SupervisorDto> itemDtos = ObjectMapper.Map<List<Supervisor>, List<SupervisorDto>>(changeList);
            return new PagedResultDto<SupervisorDto>(itemDtos.Count(), itemDtos);

        }

        /// <summary>
        /// 列表批量删除
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<bool> DeleteList(List<SupervisorDto> input)
        {
            // Bulk delete needs the same delete policy as a single delete.
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            // Entities are built from the DTOs, not loaded, so the delete depends on the mapped
            // keys naming existing rows.
            List<Supervisor> items = ObjectMapper.Map<List<SupervisorDto>, List<Supervisor>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            // True is returned once DeleteManyAsync completes; a failure surfaces as an exception,
            // not as false.
            return true;
        }





    }
}
