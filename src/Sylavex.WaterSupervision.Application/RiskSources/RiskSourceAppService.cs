/*
 * Exposes create, read, update and delete for risk-source records through ABP's CrudAppService,
 * along with bulk import, insert, update and delete, and a per-company count report. List reads
 * narrow the repository query in a fixed order: first CommonAppService.FilterByCascadeIds, then
 * the free-text filter, then the optional JSON SelectTypes filter. After that they sort and page
 * the result. The select and table variants all reuse GetListAsync and only remap its page.
 * PutList and DeleteList scope their work through the same cascade filter, so they only touch rows
 * that filter lets through. GetClassificationsAsync builds its rows and columns from the
 * WaterSupervisionConsts dictionaries.
 */
using AutoMapper.Internal.Mappers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;

using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RiskSources.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
namespace Sylavex.WaterSupervision.RiskSources

{
	/// <summary>
	/// Every endpoint needs this base policy; the Create, Update and Delete overrides below add a
	/// second, narrower policy on top of it.
	/// </summary>
	[Authorize("WaterSupervision.RiskSource")]
	public class RiskSourceAppService : CrudAppService<RiskSource, RiskSourceDto, Guid, GetInputDto, CreateUpdateRiskSourceDto, CreateUpdateRiskSourceDto>, IRiskSourceAppService
	{
		/// <summary>
		/// The same repository instance that is handed to the base class, typed as
		/// IRiskSourceRepository.
		/// </summary>
		private readonly IRiskSourceRepository _repository;
		private readonly IRepository<Project, Guid> _projectRepository;
		private readonly IRepository<Section, Guid> _sectionRepository;
		private readonly IRepository<Company, Guid> _companyRepository;
		private readonly IRepository<Contacter, Guid> _contacterRepository;
		private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
		private CommonAppService _commonAppService;
		protected override string GetPolicyName { get; set; } = "WaterSupervision.RiskSource";

		protected override string GetListPolicyName { get; set; } = "WaterSupervision.RiskSource";

		/// <summary>
		/// The custom bulk methods also check this policy and the Update and Delete ones
		/// explicitly, through CheckCreatePolicyAsync and the related calls.
		/// </summary>
		protected override string CreatePolicyName { get; set; } = "WaterSupervision.RiskSource.Create";

		protected override string UpdatePolicyName { get; set; } = "WaterSupervision.RiskSource.Update";

		protected override string DeletePolicyName { get; set; } = "WaterSupervision.RiskSource.Delete";
		/// <summary>
		/// Passed to FilterByCascadeIds in GetListAsync, PutList and DeleteList; nothing in this
		/// class changes it from true.
		/// </summary>
		bool flagCascadeId=true;
		public RiskSourceAppService(
			 IRepository<Company, Guid> companyRepository,
			 IRepository<Contacter, Guid> contacterRepository,
			 CommonAppService commonAppService,
			IRepository<Project, Guid> projectRepository,
			IRepository<Section, Guid> sectionRepository,
			IRiskSourceRepository repository) : base(repository)
		{
			_repository = repository;
			_projectRepository = projectRepository;
			_sectionRepository = sectionRepository;
			_companyRepository = companyRepository;
			_contacterRepository = contacterRepository;
			_commonAppService = commonAppService;
		}
		public override async Task<PagedResultDto<RiskSourceDto>> GetListAsync(GetInputDto input)

		{
			// The filters below are added to this IQueryable and run as one database query when
			// Count and ToList are called.
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
			query = FilterByInputFilter(query, input.Filter);

			if (!string.IsNullOrWhiteSpace(input.SelectTypes))
			{
				// System.Text.Json matches property names case-sensitively by default, so the JSON
				// keys must match SelectTypesDto exactly, for example "Sectionid".
				var selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
				if (selectTypesDto.Sectionid.HasValue)
					query = query.Where(x => x.SectionID == selectTypesDto.Sectionid);

				if (!string.IsNullOrWhiteSpace(selectTypesDto.RiskSourceType))
					query = query.Where(x => x.RiskSourceType == selectTypesDto.RiskSourceType);

				if (!string.IsNullOrWhiteSpace(selectTypesDto.RiskSourceBuilding))
				{
					// Any other RiskSourceBuilding value adds no filter. "重大风险" selects rows whose
					// FlagDangerousProject is false.
					if (selectTypesDto.RiskSourceBuilding == "危大")
						query = query.Where(x => x.FlagDangerousProject);
					else if (selectTypesDto.RiskSourceBuilding == "超危大")
						query = query.Where(x => x.FlagExtraDangerous);
					else if (selectTypesDto.RiskSourceBuilding == "重大风险")
						query = query.Where(x => !x.FlagDangerousProject);
				}

				if (selectTypesDto.WaterManagementInformationShort != null && selectTypesDto.WaterManagementInformationShort.Count() > 0)
				{
					// Dynamic LINQ keeps a row when its WaterManagementInformationShort equals any
					// string in the list bound to @0.
					query = query.Where("it.WaterManagementInformationShort in @0 ", selectTypesDto.WaterManagementInformationShort);
				}

				if (!string.IsNullOrWhiteSpace(selectTypesDto.RiskSourceStatus))
					query = query.Where(x => x.RiskSourceStatus == selectTypesDto.RiskSourceStatus);

				if (!string.IsNullOrWhiteSpace(selectTypesDto.FinishStatus))
				{

					// These are two separate checks, so a FinishStatus other than the two known
					// values leaves the query unfiltered.
					if (selectTypesDto.FinishStatus == "已结束")
						query = query.Where(x => x.FlagFinish);
					if (selectTypesDto.FinishStatus == "未结束")
						query = query.Where(x => !x.FlagFinish);
				}

			}
			// A fixed multi-column order keeps paging stable, so the same row does not show up on
			// two pages.
			query = query.OrderBy("WaterManagementInformationShort").ThenBy("SectionID").ThenBy("FlagFinish").ThenBy("RiskSourceNumber");
			// The count is taken before Skip/Take, so TotalCount covers every filtered row and not
			// just the page. For example, SkipCount 20 with MaxResultCount 10 returns rows 21–30
			// while TotalCount stays at the full match count.
			var totalCount = query.Count();
			var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
			var itemDtos = ObjectMapper.Map<List<RiskSource>, List<RiskSourceDto>>(items);
			return new PagedResultDto<RiskSourceDto>(totalCount, itemDtos);


	
		}


	
		public async Task<PagedResultDto<RiskSourceSelectDto>> GetListSelectAsync(GetInputDto input)

		{
			var result = await this.GetListAsync(input).ConfigureAwait(false);
			// Remaps the DTOs that are already paged. TotalCount is carried over unchanged.
			var itemDtos = ObjectMapper.Map<List<RiskSourceDto>, List<RiskSourceSelectDto>>(result.Items.ToList());
			return new PagedResultDto<RiskSourceSelectDto>(result.TotalCount, itemDtos);
		}
		public async Task<PagedResultDto<RiskSourceTableDto>> GetListTableAsync(GetInputDto input)

		{
			var result = await this.GetListAsync(input).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<RiskSourceDto>, List<RiskSourceTableDto>>(result.Items.ToList());
			return new PagedResultDto<RiskSourceTableDto>(result.TotalCount, itemDtos);
		}
		public async Task<PagedResultDto<RiskSourceTableDto>> GetListTableByTypeAsync(GetInputDto input)

		{
			return await this.GetListTableAsync(input).ConfigureAwait(false);
		}
		public async Task<PagedResultDto<RiskSourceTableDto>> GetItemsBySelectOptions(GetInputDto input)
		{
			return await this.GetListTableAsync(input).ConfigureAwait(false);
		}
		/// <summary>
		/// Counts unfinished risk sources for each management company and risk type. It then rolls
		/// the counts up into summary rows and returns the headers together with the rows.
		/// </summary>
		public async Task<object> GetClassificationsAsync()
		{
			var items = await _repository.GetListAsync(x => !x.FlagFinish).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<RiskSource>, List<RiskSourceDto>>(items);
			// A nested GroupBy produces one entry for each company and type pair. For example,
			// three unfinished sources for one company with type A give Count 3.
			var result = from g1 in itemDtos.GroupBy(item => item.ManagementCompany)
						 from g2 in g1.GroupBy(i => i.RiskSourceType)
						 select new { ManagementCompany = g1.Key, RiskSourceType = g2.Key, Count = g2.Count() };

		
			var resultList = result.ToList();
			var  reportDtos = new List<ReportDangerousProjectDto>();
			// Seeds one report row for each DictSubordinate entry, using the entry's value as
			// ReportNumber. Counts can only land in rows created here.
			foreach (var dict in WaterSupervisionConsts.DictSubordinate)
			{
				var report = new ReportDangerousProjectDto() { ReportNumber = dict.Value , CompanyName = dict.Key };
				reportDtos.Add(report);
			}
			foreach (var item in resultList)
			{
				ReportDangerousProjectDto select;
				if (item.ManagementCompany != null)
				{
					var companyName = item.ManagementCompany;
					// DictCompany maps a stored company name to its report row name. Names that
					// are not in DictCompany are used as they are.
					if (WaterSupervisionConsts.DictCompany.TryGetValue(companyName, out string inform))
					{
						companyName = inform;
					}

					 select = reportDtos.Where(x => x.CompanyName == companyName).FirstOrDefault();
				}
				else
				{
					 // Sources with no management company are counted under "区其它".
					 select = reportDtos.Where(x => x.CompanyName == "区其它").FirstOrDefault();
				}
				if (select==null)
				{
					// A company name that matches no seeded row falls back to "市其它". That row must
					// therefore exist in DictSubordinate, or select stays null.
					select = reportDtos.Where(x => x.CompanyName == "市其它").FirstOrDefault();
				}
				// The dictionary value is the name of a counter property on
				// ReportDangerousProjectDto. Types that are not in the dictionary, including a
				// null type, go to OtherRisk.
				WaterSupervisionConsts.DictDangerousProjectType.TryGetValue(item.RiskSourceType ?? "", out string dangerousProjectType);
				if (dangerousProjectType == null)
				{
					dangerousProjectType = "OtherRisk";
				}

				// Reflection reads the named property as int and writes it back. For example,
				// OtherRisk at 1 plus a Count of 2 becomes 3. The property has to exist and be an
				// int.
				var oldCount = (int)select.GetType().GetProperty(dangerousProjectType).GetValue(select);
				select.GetType().GetProperty(dangerousProjectType).SetValue(select, oldCount + item.Count);

			}


					// The rows for the city-managed group, the district-managed group and the
					// whole city. The names must be DictSubordinate keys, because the code below
					// dereferences these rows.
					var rs = reportDtos.Where(x => x.CompanyName == "市管").FirstOrDefault();
					var qs = reportDtos.Where(x => x.CompanyName == "区管").FirstOrDefault();
					var ss = reportDtos.Where(x => x.CompanyName == "全市").FirstOrDefault();


					foreach (var dto in reportDtos)
					{
				// Rows whose ReportNumber falls outside 101–199 and 201–299 add into this new
				// object, which is never stored, so they feed neither group total.
				var select = new ReportDangerousProjectDto();
				if (dto.ReportNumber > 100 && dto.ReportNumber < 200)
					select = rs;
				if (dto.ReportNumber > 200 && dto.ReportNumber < 300)
					select = qs;
				// Adds all fifteen category counters of the row into its group total.
				select.FoundationPit += dto.FoundationPit;
						select.UndergroundExcavation += dto.UndergroundExcavation;
						select.FormworkSupport += dto.FormworkSupport;
						select.LiftingHoisting += dto.LiftingHoisting;
						select.Scaffolding += dto.Scaffolding;
						select.DemolitionBlasting += dto.DemolitionBlasting;
						select.Cofferdam += dto.Cofferdam;
						select.WaterOperations += dto.WaterOperations;
						select.CaissonConstruction += dto.CaissonConstruction;
						select.TemporaryElectricity += dto.TemporaryElectricity;
						select.Other += dto.Other;
						select.FloodPlan += dto.FloodPlan;
						select.ConfinedSpace += dto.ConfinedSpace;
						select.SpecialEquipment += dto.SpecialEquipment;
						select.OtherRisk += dto.OtherRisk;
					}



					// The whole-city row is overwritten, not added to, with the city-managed group
					// plus the district-managed group for each category.
					ss.FoundationPit = rs.FoundationPit + qs.FoundationPit;
					ss.UndergroundExcavation = rs.UndergroundExcavation + qs.UndergroundExcavation;
					ss.FormworkSupport = rs.FormworkSupport + qs.FormworkSupport;
					ss.LiftingHoisting = rs.LiftingHoisting + qs.LiftingHoisting;
					ss.Scaffolding = rs.Scaffolding + qs.Scaffolding;
					ss.DemolitionBlasting = rs.DemolitionBlasting + qs.DemolitionBlasting;
					ss.Cofferdam = rs.Cofferdam + qs.Cofferdam;
					ss.WaterOperations = rs.WaterOperations + qs.WaterOperations;
					ss.CaissonConstruction = rs.CaissonConstruction + qs.CaissonConstruction;
					ss.TemporaryElectricity = rs.TemporaryElectricity + qs.TemporaryElectricity;
					ss.Other = rs.Other + qs.Other;
					ss.FloodPlan = rs.FloodPlan + qs.FloodPlan;
					ss.ConfinedSpace = rs.ConfinedSpace + qs.ConfinedSpace;
					ss.SpecialEquipment = rs.SpecialEquipment + qs.SpecialEquipment;
					ss.OtherRisk = rs.OtherRisk + qs.OtherRisk;




			foreach (var dict in WaterSupervisionConsts.DictSubordinate)
			{
				var dto = reportDtos.Where(x => x.CompanyName == dict.Key).FirstOrDefault();
				// Removes rows whose Sum is zero, but always keeps the whole-city row.
				if (dto.Sum==0 && dto != ss)
				{
					reportDtos.Remove(dto);
				}
			}
			
			
			
			var total = reportDtos.Where(x => x.CompanyName == "全市").FirstOrDefault();
			// Moves the whole-city row to the front of the list.
			reportDtos.Remove(total);
			reportDtos.Insert(0,total);
			var headers = new List<Header>();
			// Each header value is camel-cased so it lines up with the camelCase JSON keys of the
			// row objects.
			headers.Add(new Header() { title = "单位", value = "CompanyName".ToCamelCase() });
			// Adds one column for each risk type, in the order of the DictDangerousProjectType
			// entries.
			foreach (var dict in WaterSupervisionConsts.DictDangerousProjectType)
			{
				var header = new Header();
				header.title = dict.Key;
				header.value = dict.Value.ToCamelCase();
				headers.Add(header);
			}
			headers.Add(new Header() { title = "小计", value = "sum" });
			// Returns an anonymous object with a "headers" member and the rows.
			return new { headers = headers, reportDtos };
		}
		/// <summary>
		/// Leaves the query unchanged for empty or whitespace text. Otherwise it asks
		/// LambdaExpressionBuilder for a single predicate over the five listed properties, built
		/// from the text.
		/// </summary>
		static IQueryable<RiskSource> FilterByInputFilter(IQueryable<RiskSource> query,string inputFilter) 
		{ 
			if (string.IsNullOrWhiteSpace(inputFilter))
				{ return query;}
			var selectProperties = new string[] { nameof(RiskSource.SectionID), nameof(RiskSource.RiskSourceType),nameof(RiskSource.RiskSourceName), nameof(RiskSource.WaterManagementInformationShort),
			    nameof(RiskSource.FullSectionNameShort) };
			var expression = LambdaExpressionBuilder.GetCommonFilterExpression<RiskSource>(selectProperties, inputFilter);
			query = query.Where(expression);
			return query;
		}

		public async Task<PagedResultDto<RiskSourceDto>> ImportDataFromUploadTxt(IFormFile input)
		{
			// Custom methods do not get the base class's automatic policy check, so the create
			// policy is checked here by hand.
			await CheckCreatePolicyAsync().ConfigureAwait(false);



			var moduleName = "WaterSupervision";
			var modelName = nameof(RiskSource);

			// Parses the uploaded text file for this module and entity, keeping only the items
			// that are CreateUpdateRiskSourceDto.
			var newTxtInputDtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateRiskSourceDto>().ToList();
			bool flagPostList = true;
			if (flagPostList&&newTxtInputDtos.Count > 0)
			{
				foreach (var item in newTxtInputDtos)
				{
					// In imported rows, Remarks holds a section number. When that number matches a
					// section, the section's Id and short name are copied in and Remarks is
					// cleared. When there is no match, SectionID and Remarks stay as imported.
					var section = (await _sectionRepository.GetListAsync().ConfigureAwait(false)).Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
					if (section != null)
					{
						item.SectionID = section.Id;
						item.FullSectionNameShort = section.FullSectionNameShort;
						item.Remarks = null;
					}

				}
				await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateRiskSourceDto>, List<RiskSource>>(newTxtInputDtos)).ConfigureAwait(false);
			}





			// The result is mapped from the input DTOs after section resolution, not read back
			// from the database.
			var newTxtDtos = ObjectMapper.Map<List<CreateUpdateRiskSourceDto>, List<RiskSourceDto>>(newTxtInputDtos);
			return new PagedResultDto<RiskSourceDto>(newTxtDtos.Count(), newTxtDtos);

		}
		public async Task<bool> RefreshAllAsync()
		{
			var items = await _repository.GetListAsync().ConfigureAwait(false);
			var sectionList = await _sectionRepository.GetListAsync().ConfigureAwait(false);
			return true;
		}

		public async Task<bool> RefreshWaterManageAll()
		{
			var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
			var sectionQuery = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
		
			// Copies each source's section WaterManagementInformationShort onto the tracked
			// entity. Sources whose section is not found keep their current value.
			foreach (var item in query)
			{
				var sec = sectionQuery.FirstOrDefault(x => x.Id == item.SectionID);
				if (sec != null)
				{
					item.WaterManagementInformationShort = sec.WaterManagementInformationShort;
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts all items in one InsertManyAsync call and returns them mapped from the inserted
		/// entities.
		/// </summary>
		public async Task<PagedResultDto<RiskSourceDto>> PostList(List<CreateUpdateRiskSourceDto> input)
		{
			await CheckCreatePolicyAsync().ConfigureAwait(false);
			var items = ObjectMapper.Map<List<CreateUpdateRiskSourceDto>, List<RiskSource>>(input);
			await _repository.InsertManyAsync(items).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<RiskSource>, List<RiskSourceDto>>(items);
			return new PagedResultDto<RiskSourceDto>(itemDtos.Count(), itemDtos);
		}


		/// <summary>
		/// Payload for PutList. Dtos carry the new values. Props names the properties to copy; when
		/// it is null, whole DTOs are mapped. FlagGuid chooses whether rows are matched by Id or by
		/// RiskSourceNumber.
		/// </summary>
		public class PutListDto
		{
			public List<RiskSourceDto> Dtos { get; set; }
			public string[] Props { get; set; }
			public bool FlagGuid { get; set; }
		}


		public async Task<PagedResultDto<RiskSourceDto>> PutList(PutListDto input)

		{
			await CheckUpdatePolicyAsync().ConfigureAwait(false);
			string[] changeProps = input.Props;
			List<RiskSourceDto> dtos = input.Dtos;
			// Only rows that pass the cascade filter can be matched, so DTOs that point outside it
			// are skipped.
			var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
			var changeList = new List<RiskSource>();
			if (changeProps != null)
			{
				Type type = typeof(RiskSource);
				Type dtotype = typeof(RiskSourceDto);
				foreach (var item in dtos)
				{
					RiskSource select;
					// With FlagGuid false, the match is on RiskSourceNumber. When several rows
					// share that number, only the first one returned is updated.
					if (input.FlagGuid)
						select = query.FirstOrDefault(x => x.Id == item.Id);
					else
						select = query.FirstOrDefault(x => x.RiskSourceNumber == item.RiskSourceNumber);

					if (select != null)
					{
						changeList.Add(select);
						foreach (var prop in changeProps)
						{
							PropertyInfo propinfo = type.GetProperty(prop);
							PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
							// A property is copied only when it exists on the entity, on
							// RiskSourceDto and on CreateUpdateRiskSourceDto. Names that fail any
							// of these checks, including names in the wrong case, are ignored. For
							// example, Props ["RiskSourceStatus"] copies only the status.
							if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateRiskSourceDto).GetProperty(prop) != null)
							{

								object value = dtopropinfo.GetValue(item);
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
						// With no Props list, AutoMapper copies the whole DTO onto the entity
						// found by Id.
						ObjectMapper.Map(dto, change);
						changeList.Add(change);
					}
				}
			}
			// Only the entities that were matched are updated and returned, so the result count
			// can be lower than the input count.
			await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
			var itemDtos = ObjectMapper.Map<List<RiskSource>, List<RiskSourceDto>>(changeList);
			return new PagedResultDto<RiskSourceDto>(itemDtos.Count(), itemDtos);
		}


		public async Task<bool> DeleteList(List<RiskSourceDto> input)
		{
			await CheckDeletePolicyAsync().ConfigureAwait(false);
			List<RiskSource> items = ObjectMapper.Map<List<RiskSourceDto>, List<RiskSource>>(input);
			var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
			// Deletes only the mapped items whose Id exists in the cascade-filtered query. All
			// other input is ignored, and the method still returns true.
			await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList()).ConfigureAwait(false);
			return true;

		}

		/// <summary>
		/// The JSON shape of GetInputDto.SelectTypes. Properties that are null or empty add no
		/// filter in GetListAsync.
		/// </summary>
		private class SelectTypesDto
		{
			public Guid? Sectionid { get; set; }
			public string RiskSourceType { get; set; }
			public string RiskSourceBuilding { get; set; }

			public List<string> WaterManagementInformationShort { get; set; }

			public string FinishStatus { get; set; }

			public string RiskSourceStatus { get; set; }
		}
	}


}
