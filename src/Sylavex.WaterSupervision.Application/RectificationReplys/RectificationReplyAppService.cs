/*
 * Provides CRUD and batch operations for rectification replies on top of ABP's CrudAppService,
 * with a separate permission policy for each kind of operation. Reads go through GetListAsync,
 * which scopes the repository query with CommonAppService.FilterByCascadeIds, applies an optional
 * text filter, sorts and pages; the select and table variants only re-map its result. The import,
 * insert, update and delete batch methods each check their matching policy first. Update and
 * delete consult the same cascade-scoped query, so only records visible through it are touched.
 */
using Sylavex.WaterSupervision.RectificationReplys.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Permissions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.Commons;
using Sylavex.ClassLibrary;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Http;
using Volo.Abp.Application.Services;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using System.Reflection;
namespace Sylavex.WaterSupervision.RectificationReplys
{
	/// <summary>
	/// The class-level attribute requires the Default permission for every endpoint; the policy
	/// names below are what the base CRUD methods and the CheckXPolicyAsync calls check on top of
	/// it.
	/// </summary>
	[Authorize(WaterSupervisionPermissions.RectificationReply.Default)]
	public class RectificationReplyAppService : CrudAppService<RectificationReply, RectificationReplyDto, Guid, GetInputDto, CreateUpdateRectificationReplyDto,
	CreateUpdateRectificationReplyDto>, IRectificationReplyAppService
	{
		protected override string GetPolicyName { get; set; } = WaterSupervisionPermissions.RectificationReply.Default;
		protected override string GetListPolicyName { get; set; } = WaterSupervisionPermissions.RectificationReply.Default;
		protected override string CreatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationReply.Create;
		protected override string UpdatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationReply.Update;
		protected override string DeletePolicyName { get; set; } = WaterSupervisionPermissions.RectificationReply.Delete;
		private readonly IRectificationReplyRepository _repository;
		private readonly IRepository<Project, Guid> _projectRepository;
		private readonly IRepository<Section, Guid> _sectionRepository;
		private readonly IRepository<Company, Guid> _companyRepository;
		private readonly IRepository<Contacter, Guid> _contacterRepository;
		private CommonAppService _commonAppService;
		/// <summary>
		/// Passed unchanged to every FilterByCascadeIds call, so every query here is scoped the
		/// same way.
		/// </summary>
		private bool flagCascadeId=true;
		public RectificationReplyAppService(IRepository<Company, Guid> companyRepository, IRepository<Contacter, Guid> contacterRepository, CommonAppService commonAppService
									, IRepository<Project, Guid> projectRepository, IRepository<Section, Guid> sectionRepository,
			IRectificationReplyRepository repository)
			: base(repository)
		{
			_repository = repository;
			_projectRepository = projectRepository;
			_sectionRepository = sectionRepository;
			_companyRepository = companyRepository;
			_contacterRepository = contacterRepository;
			_commonAppService = commonAppService;
		}
		public override async Task<PagedResultDto<RectificationReplyDto>> GetListAsync(GetInputDto input)
		{
			var query = await _repository.GetQueryableAsync();
			// Scoping is applied before filtering and counting, so totalCount covers only scoped
			// rows.
			query =await _commonAppService.FilterByCascadeIds<RectificationReply>(query, flagCascadeId);
			query = FilterByInputFilter(query, input.Filter);
			// With no Sorting given, the dynamic sort string becomes "RectificationReplyNumber
			// DESC".
			if (input.Sorting.IsNullOrWhiteSpace())
			{
				input.Sorting = nameof(RectificationReply.RectificationReplyNumber) + " DESC";
			}
			// The string overload from System.Linq.Dynamic.Core parses Sorting at run time; an
			// unknown property name throws here.
			query = query.OrderBy(input.Sorting);
			// The count is taken before Skip/Take so it reflects the whole filtered set; e.g. 45
			// matches, SkipCount 20, MaxResultCount 10 returns rows 21–30 with totalCount 45.
			var totalCount = query.Count();
			var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
			var itemDtos = ObjectMapper.Map<List<RectificationReply>, List<RectificationReplyDto>>(items);
			return new PagedResultDto<RectificationReplyDto>(totalCount, itemDtos);
		}
		public async Task<PagedResultDto<RectificationReplySelectDto>> GetListSelectAsync(GetInputDto input)
		{
			// Reuses the full scoping, filter and paging pipeline, then carries TotalCount through
			// unchanged.
			var result = await GetListAsync(input);
			var itemDtos = ObjectMapper.Map<List<RectificationReplyDto>, List<RectificationReplySelectDto>>(result.Items.ToList());
			return new PagedResultDto<RectificationReplySelectDto>(result.TotalCount, itemDtos);
		}
		public async Task<PagedResultDto<RectificationReplyTableDto>> GetListTableAsync(GetInputDto input)
		{
			var result = await GetListAsync(input);
			var itemDtos = ObjectMapper.Map<List<RectificationReplyDto>, List<RectificationReplyTableDto>>(result.Items.ToList());
			return new PagedResultDto<RectificationReplyTableDto>(result.TotalCount, itemDtos);
		}
		private static IQueryable<RectificationReply> FilterByInputFilter(IQueryable<RectificationReply> query, string inputFilter)
		{
			// A null or whitespace filter leaves the query untouched.
			if (string.IsNullOrWhiteSpace(inputFilter))
			{
				return query;
			}
			// sectionid,整改通知单编号,监督批次号
			var propertyNames = new string[] { "SectionID", "RectificationNoticeNumber", "SupervisionNumber" };
			// How the filter text is matched against the three properties is decided by
			// LambdaExpressionBuilder.
			var expression = LambdaExpressionBuilder.GetCommonFilterExpression<RectificationReply>(propertyNames, inputFilter);
			query = query.Where(expression);
			return query;
		}
		public async Task<PagedResultDto<RectificationReplyDto>> ImportDataFromUploadTxt(IFormFile input)
		{
			await CheckCreatePolicyAsync();
			string moduleName = "WaterSupervision";
			string modelName = "RectificationReply";
			// OfType drops any parsed row that is not a CreateUpdateRectificationReplyDto.
			var createDtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateRectificationReplyDto>().ToList();
			// 判断是否入库
			bool flagDebug = true;
			// flagDebug is always true here, so parsed rows are always inserted.
			if (flagDebug)
			{
				if (createDtos.Count > 0)
				{
					foreach (CreateUpdateRectificationReplyDto item in createDtos)
					{    
						// In the upload, Remarks holds a section number. The full section list is
						// fetched again for each row and matched on SectionNumber; the first match
						// is taken.
						var section = (await _sectionRepository.GetListAsync()).Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
						// Unmatched rows keep their Remarks and their uploaded SectionID.
						if(section!=null)
						{
							item.SectionID = section.Id;
							item.FullSectionNameShort = section.FullSectionNameShort;
							item.Remarks=null;
						}
					}
					await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateRectificationReplyDto>, List<RectificationReply>>(createDtos));
				}
			}
			// The result is mapped from the parsed DTOs rather than from stored entities. An empty
			// upload skips the insert and returns a count of 0.
			var itemDtos = ObjectMapper.Map<List<CreateUpdateRectificationReplyDto>, List<RectificationReplyDto>>(createDtos);
			return new PagedResultDto<RectificationReplyDto>(itemDtos.Count(), itemDtos);
		}
		public async Task<PagedResultDto<RectificationReplyTableDto>> GetListTableByTypeAsync(Guid? sectionid)
		{
			// A fresh GetInputDto supplies its default SkipCount and MaxResultCount, so only that
			// first page is returned, while totalCount counts every match.
			GetInputDto input = new GetInputDto();
			input.Sorting = nameof(RectificationReply.RectificationReplyNumber) + " DESC";
			var query = await _repository.GetQueryableAsync();
			query = await _commonAppService.FilterByCascadeIds<RectificationReply>(query, flagCascadeId);
			// The filter compares SectionID directly with sectionid, so a null sectionid is
			// compared against null.
			query = query.Where(x => x.SectionID == sectionid);
			query = query.OrderBy(input.Sorting);
			var totalCount = query.Count();
			var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
			var listDtos = ObjectMapper.Map<List<RectificationReply>, List<RectificationReplyDto>>(items);
			var itemDtos = ObjectMapper.Map<List<RectificationReplyDto>, List<RectificationReplyTableDto>>(listDtos);
			return new PagedResultDto<RectificationReplyTableDto>(totalCount, itemDtos);
		}

		/// <summary>
		/// Inserts without cascade scoping. The returned DTOs are mapped from the same entity
		/// instances that were passed to InsertManyAsync.
		/// </summary>
		public async Task<PagedResultDto<RectificationReplyDto>> PostList(List<CreateUpdateRectificationReplyDto> input)
		{
			await CheckCreatePolicyAsync();
			var items = ObjectMapper.Map<List<CreateUpdateRectificationReplyDto>, List<RectificationReply>>(input);
			await _repository.InsertManyAsync(items);

			var itemDtos = ObjectMapper.Map<List<RectificationReply>, List<RectificationReplyDto>>(items);
			return new PagedResultDto<RectificationReplyDto>(itemDtos.Count(), itemDtos);
		}
		/// <summary>
		/// Props names the properties to copy onto stored records. FlagGuid chooses matching by Id
		/// (true) or by RectificationReplyNumber (false).
		/// </summary>
		public  class PutListDto{
			 public List<RectificationReplyDto> Dtos { get; set; }
			 public string[] Props { get; set; }
			 public bool FlagGuid { get; set; }
		}
		public async Task<PagedResultDto<RectificationReplyDto>> PutList(PutListDto input)
		{
			await CheckUpdatePolicyAsync();
			var changeProps = input.Props;
			var dtos = input.Dtos;
			var changeList = new List<RectificationReply>();
			var query = await _commonAppService.FilterByCascadeIds<RectificationReply>(await _repository.GetQueryableAsync(), flagCascadeId);
			// When Props is given, only the named properties are copied by reflection. When it is
			// null, each DTO is fully mapped onto the record with the same Id.
			if (changeProps!=null)
			{
				Type type = typeof(RectificationReply);
				Type dtotype = typeof(RectificationReplyDto);
				foreach (var item in dtos)
				{
					RectificationReply select;
					// When matching by number and several records share it, only the first one
					// found is updated.
					if(input.FlagGuid)
						select = query.Where(x => x.Id == item.Id).FirstOrDefault();
					else
						select = query.Where(x => x.RectificationReplyNumber == item.RectificationReplyNumber).FirstOrDefault();
					if (select != null)
					{
						changeList.Add(select);
						foreach (var prop in changeProps)
						{
							var propinfo = type.GetProperty(prop);
							var dtopropinfo = dtotype.GetProperty(prop);
							// A name that is missing on either type is skipped silently. The value
							// is assigned as-is, so SetValue throws if the two property types are
							// incompatible.
							if (propinfo!=null&&dtopropinfo!=null)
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
					// DTOs whose Id is not in the scoped query are ignored rather than created.
					var change = query.Where(x => x.Id == dto.Id).FirstOrDefault();
					if (change != null)
					{
						ObjectMapper.Map(dto, change);
						changeList.Add(change);
					}
				}
			}
			// Only records that were found are saved and returned, so the count can be smaller
			// than the number of input DTOs.
			await _repository.UpdateManyAsync(changeList);
			var itemDtos = ObjectMapper.Map<List<RectificationReply>, List<RectificationReplyDto>>(changeList);
			return new PagedResultDto<RectificationReplyDto>(itemDtos.Count(), itemDtos);
		}
		public async Task<bool> DeleteList(List<RectificationReplyDto> input)
		{
			await CheckDeletePolicyAsync();
			var items = ObjectMapper.Map<List<RectificationReplyDto>, List<RectificationReply>>(input);
			var query = await _commonAppService.FilterByCascadeIds<RectificationReply>(await _repository.GetQueryableAsync(), flagCascadeId);
			// Entities are rebuilt from the input DTOs. Only those whose Id exists in the scoped
			// query are deleted, and each item's existence is checked separately.
			await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList());
			// Returns true however many records were actually deleted, including none.
			return true;
		}
	}
}
