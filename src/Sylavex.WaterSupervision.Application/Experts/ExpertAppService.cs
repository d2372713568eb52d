/*
 * Exposes authorized CRUD, batch and lookup operations for expert records, built on the ABP
 * CrudAppService over the Expert repository. The list methods share one pipeline: take the
 * repository queryable, narrow it with a free-text filter and with criteria deserialized from a
 * JSON string, count, then page and map to DTOs. The select and table variants reuse GetListAsync
 * and only remap its page, while an anonymous endpoint repeats the pipeline with a fixed sort.
 * Batch insert, update and delete check the same policies as the base CRUD methods before touching
 * the repository.
 */
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Experts.Dtos;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;
using System;
namespace Sylavex.WaterSupervision.Experts
{
	/// <summary>
	/// 专家表 服务实现
	/// </summary>
	[Authorize("WaterSupervision.Expert")]
	public class ExpertAppService : CrudAppService<Expert, ExpertDto, Guid, GetInputDto, CreateUpdateExpertDto, CreateUpdateExpertDto>, IExpertAppService
	{
		/// <summary>
		/// 专家表 仓储接口
		/// </summary>
		private readonly IExpertRepository _repository;
		/// <summary>
		/// 公共服务
		/// </summary>
		private CommonAppService _commonAppService;
		private readonly IRepository<Contacter, Guid> _contacterRepository;
		/// <summary>
		/// Reads for one record and for a list share the base policy; create, update and delete
		/// each need their own more specific child policy.
		/// </summary>
		protected override string GetPolicyName { get; set; } = "WaterSupervision.Expert";
		protected override string GetListPolicyName { get; set; } = "WaterSupervision.Expert";
		protected override string CreatePolicyName { get; set; } = "WaterSupervision.Expert.Create";
		protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Expert.Update";
		protected override string DeletePolicyName { get; set; } = "WaterSupervision.Expert.Delete";
		/// <summary>
		/// 构造
		/// </summary>
		/// <param name="repository">专家表 仓储接口</param>
		public ExpertAppService(CommonAppService commonAppService, IRepository<Contacter, Guid> contacterRepository, IExpertRepository repository) : base(repository)
		{
			_repository = repository;
			_commonAppService = commonAppService;
			_contacterRepository = contacterRepository;
			// Makes ObjectMapper use the mappings registered for the application module, which
			// every Map call in this class depends on.
			ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
		}
		/// <summary>
		/// 查询列表 继承基类类方法重写
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private bool flagCascadeId = false;
		public override async Task<PagedResultDto<ExpertDto>> GetListAsync(GetInputDto input)
		{
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			// flagCascadeId is only ever its initial false, since nothing in this class assigns
			// it.
			query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
			query = FilterByInputFilter(query, input.Filter);
			//查询条件
			SelectTypesDto selectTypesDto = new SelectTypesDto();
			// Without SelectTypes, the empty SelectTypesDto leaves every property null, so none of
			// the criteria below narrow the query.
			if (!string.IsNullOrWhiteSpace(input.SelectTypes))
				selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
			// Name is a substring match, while the mobile number below must match exactly.
			if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterName))
				query = query.Where(x => x.ContacterName.Contains(selectTypesDto.ContacterName));
			if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterMob))
				query = query.Where(x => x.ContacterMob == selectTypesDto.ContacterMob);
			query = FilterBySelectTypes(query, selectTypesDto);
			// The count is taken after all filters but before paging, so TotalCount is the size of
			// the filtered set and not of the page.
			var totalCount = query.Count();
			var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
			var itemDtos = ObjectMapper.Map<List<Expert>, List<ExpertDto>>(items);
			return new PagedResultDto<ExpertDto>(totalCount, itemDtos);
		}
		/// <summary>
		/// 查询下拉列表
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public async Task<PagedResultDto<ExpertSelectDto>> GetListSelectAsync(GetInputDto input)
		{
			PagedResultDto<ExpertDto> result = await GetListAsync(input).ConfigureAwait(false);
			// The cast depends on GetListAsync building its result from a List; if it returned
			// another IReadOnlyList this line would throw.
			var itemDtos = ObjectMapper.Map<List<ExpertDto>, List<ExpertSelectDto>>((List<ExpertDto>)result.Items);
			return new PagedResultDto<ExpertSelectDto>(result.TotalCount, itemDtos);
		}
		/// <summary>
		/// 获得专家表表格对象 - 数据权限
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public async Task<PagedResultDto<ExpertTableDto>> GetListTableAsync(GetInputDto input)
		{
			PagedResultDto<ExpertDto> result = await GetListAsync(input).ConfigureAwait(false);
			List<ExpertTableDto> itemDtos = ObjectMapper.Map<List<ExpertDto>, List<ExpertTableDto>>((List<ExpertDto>)result.Items);
			return new PagedResultDto<ExpertTableDto>(result.TotalCount, itemDtos);
		}
		/// <summary>
		/// 按类型、领域、单位简称过滤
		/// </summary>
		private static IQueryable<Expert> FilterBySelectTypes(IQueryable<Expert> query, SelectTypesDto selectTypesDto)
		{
			// Each criterion applies only when non-blank: ContacterType must be equal, while Field
			// and CompanyNameShort match as substrings.
			if (!string.IsNullOrWhiteSpace(selectTypesDto.ContacterType))
				query = query.Where(x => x.ContacterType == selectTypesDto.ContacterType);
			if (!string.IsNullOrWhiteSpace(selectTypesDto.Field))
				query = query.Where(x => x.Field.Contains(selectTypesDto.Field));
			if (!string.IsNullOrWhiteSpace(selectTypesDto.CompanyNameShort))
				query = query.Where(x => x.CompanyNameShort.Contains(selectTypesDto.CompanyNameShort));
			return query;
		}
		/// <summary>
		/// 统一过滤器
		/// </summary>
		/// <returns>The input filter.</returns>
		/// <param name="query">Query.</param>
		/// <param name="inputFilter">Input filter.</param>
		private static IQueryable<Expert> FilterByInputFilter(IQueryable<Expert> query, string inputFilter)
		{
			if (string.IsNullOrWhiteSpace(inputFilter))
			{
				return query;
			}
			// The filter text is combined with these four Expert property names into one predicate
			// by LambdaExpressionBuilder.
			var propertyList = new string[] { "Id", "ExpertNumber", "ContacterName", "ContacterMob" };
			var filterExpression = LambdaExpressionBuilder.GetCommonFilterExpression<Expert>(propertyList, inputFilter);
			query = query.Where(filterExpression);
			return query;
		}
		/// <summary>
		/// 批量新增
		/// </summary>
		/// <param name="input">List</param>
		/// <returns>不分页</returns>
		public async Task<PagedResultDto<ExpertDto>> PostList(List<CreateUpdateExpertDto> input)
		{
			// Custom batch methods check the create policy themselves, the same one
			// CreatePolicyName names for single creation.
			await CheckCreatePolicyAsync().ConfigureAwait(false);
			var items = ObjectMapper.Map<List<CreateUpdateExpertDto>, List<Expert>>(input);
			await _repository.InsertManyAsync(items).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<Expert>, List<ExpertDto>>(items);
			// TotalCount equals the number of inserted items, since the result is not paged.
			return new PagedResultDto<ExpertDto>(itemDtos.Count(), itemDtos);
		}
		/// <summary>
		/// 批量修改
		/// </summary>
		/// <param name="input">修改字段与列表</param>
		/// <returns></returns>
		public async Task<PagedResultDto<ExpertDto>> PutList(PutListDto input)
		{
			await CheckUpdatePolicyAsync().ConfigureAwait(false);
			var changeProps = input.Props;
			var dtos = input.Dtos;
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			List<Expert> changeList = new List<Expert>();
			// With Props set, only the named properties are copied from each DTO onto its entity;
			// with Props null, every DTO is fully mapped onto the entity it matches by Id.
			if (changeProps != null)
			{
				Type type = typeof(Expert);
				Type dtotype = typeof(ExpertDto);
				foreach (var item in dtos)
				{
					Expert select;
					// FlagGuid picks the match key: Id when true, ExpertNumber when false.
					if (input.FlagGuid)
						select = query.FirstOrDefault(x => x.Id == item.Id);
					else
						select = query.FirstOrDefault(x => x.ExpertNumber == item.ExpertNumber);
					// DTOs with no matching entity are skipped, so the returned count can be lower
					// than the number of DTOs sent.
					if (select != null)
					{
						changeList.Add(select);
						foreach (var prop in changeProps)
						{
							System.Reflection.PropertyInfo propinfo = type.GetProperty(prop);
							System.Reflection.PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
							// A name is copied only if Expert, ExpertDto and CreateUpdateExpertDto
							// all have it, so a name absent from any of the three is ignored
							// without error.
							if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateExpertDto).GetProperty(prop) != null)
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
					Expert change = query.FirstOrDefault(x => x.Id == dto.Id);
					if (change != null)
					{
						ObjectMapper.Map(dto, change);
						changeList.Add(change);
					}
				}
			}
			// Only entities that matched are in changeList; with an empty Props array they are
			// still matched and saved, but nothing on them is changed.
			await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<Expert>, List<ExpertDto>>(changeList);
			return new PagedResultDto<ExpertDto>(itemDtos.Count(), itemDtos);
		}
		/// <summary>
		/// Request body for PutList: the DTOs carrying new values, the property names to copy, and
		/// the flag choosing Id or ExpertNumber matching.
		/// </summary>
		public class PutListDto
        {
			public List<ExpertDto> Dtos { get; set; }
			public string[] Props { get; set; }
			public bool FlagGuid { get; set; }
		}
		/// <summary>
		/// 批量删除
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public async Task<bool> DeleteList(List<ExpertDto> input)
		{
			// Input DTOs are mapped back to entities and handed to the repository for deletion;
			// the method returns true once DeleteManyAsync completes.
			await CheckDeletePolicyAsync().ConfigureAwait(false);
			var items = ObjectMapper.Map<List<ExpertDto>, List<Expert>>(input);
			await _repository.DeleteManyAsync(items).ConfigureAwait(false);
			return true;
		}
		/// <summary>
		/// AllowAnonymous lets this method be called without the class-level authorization; unlike
		/// GetListAsync it does not call FilterByCascadeIds.
		/// </summary>
		[AllowAnonymous]
		public async Task<PagedResultDto<ExpertTableDto>> GetExpertListAsync(GetInputDto input)
		{
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			query = FilterByInputFilter(query, input.Filter);
			//查询条件
			SelectTypesDto selectTypesDto;
			// Only type, field and company short name from SelectTypes are applied here; the name
			// and mobile criteria that GetListAsync reads are not.
			if (!string.IsNullOrWhiteSpace(input.SelectTypes))
			{
				selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
				query = FilterBySelectTypes(query, selectTypesDto);
			}
			// Sorting by ContacterType descending, then ExpertNumber ascending, gives paging a
			// stable order before Skip and Take run.
			query = query.OrderByDescending(x => x.ContacterType).ThenBy(x => x.ExpertNumber);
			var totalCount = query.Count();
			var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
			var itemDtos = ObjectMapper.Map<List<Expert>, List<ExpertDto>>(items);
			var dtos = ObjectMapper.Map<List<ExpertDto>, List<ExpertTableDto>>(itemDtos);
			return new PagedResultDto<ExpertTableDto>(totalCount, dtos);
		}
		/// <summary>
		/// 赋值联系人手机号码
		/// </summary>
		/// <param name="expertNumber"></param>
		/// <param name="contacterName"></param>
		/// <param name="contacterMob"></param>
		/// <param name="flagChange">是否强制覆盖</param>
		/// <returns></returns>
		[Authorize]
		public async Task<bool> PutExpertMob(string expertNumber, string contacterName, string contacterMob, bool flagChange=false)
		{
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			var item = query.FirstOrDefault(x => x.ExpertNumber == expertNumber && x.ContacterName == contacterName);
			if (item != null)
			{
				// The non-short-circuit | evaluates both sides, but the outcome equals ||: an
				// expert whose mobile is empty gets the number, and one that already has a number
				// is overwritten only when flagChange is true.
				if (string.IsNullOrEmpty(item.ContacterMob)|flagChange)
				{
					item.ContacterMob = contacterMob;
					// True means the number was assigned, false means no expert matched or an
					// existing number was kept.
					return true;
				}
				else
					return false;
			}
			else
				return false;
		}
		/// <summary>
		/// 获取专家联系人手机号
		/// </summary>
		/// <param name="expertNumber"></param>
		/// <param name="contacterName"></param>
		/// <returns></returns>
		[Authorize]
		public async Task<string> GetExpertMob(string expertNumber, string contacterName)
		{
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			// The match needs both expert number and contact name to be equal, the same lookup
			// PutExpertMob uses.
			var item = query.FirstOrDefault(x => x.ExpertNumber == expertNumber && x.ContacterName == contacterName);
			if (item != null)
				return item.ContacterMob;
			else
				return "";
		}
		/// <summary>
		/// Target of the SelectTypes JSON; System.Text.Json with default options matches these
		/// property names case-sensitively.
		/// </summary>
		private class SelectTypesDto
		{
			public string ContacterName { get; set; }

			public string ContacterMob { get; set; }
			public string LicenseType { get; set; }
			public string LicenseNumber { get; set; }
			public string IdentityNumber { get; set; }
			/// <summary>
			/// 专家类型 字典类型：专家类别
			/// </summary>
			public string ContacterType { get; set; }
			public string Field { get; set; }
			public string CompanyNameShort { get; set; }
		}
	}
}
