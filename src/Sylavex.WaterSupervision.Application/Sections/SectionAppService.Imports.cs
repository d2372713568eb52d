/*
 * Imports section rows from an uploaded text file, which
 * `SylavexClassLibrary.ImportDataFromUploadTxt` turns into objects; only those that are
 * `CreateUpdateSectionDto` are kept. `ImportDataFromUploadTxt` inserts the rows whose
 * `SectionNumber` is not yet stored and fills their project fields by matching `ProjectNumber`. It
 * then adjusts the names on the new entities and returns them. `ImportSectionPropData` writes
 * progress, amount and status values onto sections that already exist. Every step matches rows to
 * sections by `SectionNumber`, and when the file holds several rows with one number, the first of
 * those rows is the one read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Sections
{
	public partial class SectionAppService : CrudAppService<Section, Dtos.SectionDto, Guid, WaterSupervision.GetInputDto, Dtos.CreateUpdateSectionDto, Dtos.CreateUpdateSectionDto>, ISectionAppService
	{
		public async Task<PagedResultDto<Dtos.SectionDto>> ImportDataFromUploadTxt(IFormFile input)
		{
			// The create-permission check runs before the file is parsed, so a caller who is
			// refused causes no reads or writes.
			await CheckCreatePolicyAsync();
			string moduleName = "WaterSupervision";
			string modelName = "Section";
			// `OfType` drops any parsed object that is not a section DTO, and it drops nulls too.
			var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<Dtos.CreateUpdateSectionDto>().ToList();
			var itemDtos = new List<Dtos.CreateUpdateSectionDto>();
			// Existing sections are loaded once, so the duplicate test below compares against the
			// database as it was before this import.
			var items = await _repository.GetListAsync();
			var projectList = (await _projectRepository.GetQueryableAsync()).ToList();
			List<Section> sections = new();
			// This flag is set to true just above, so the insert block always runs.
			bool flagDebugImport = true;
			if (flagDebugImport)
			{
				//本次导入的标段无重复标段，比数据库数据先不重复，项目编号一致，将导入dto转化为实体类，筛选可导入的导入实体类，导入数据库成功，已存在的标段数据个数=本次导入前的数据库中数据个数+本次导入数据可能与数据库重复的个数=导入数据的个数,(数据库不能有重复标段)
				foreach (var itemDto in importList)
				{
					// A row is skipped if an earlier row in the same file already has its number.
					// For example, if the file holds A1, A1 and B2 and the database holds B2, only
					// the first A1 is inserted.
					var result = itemDtos.Where(x => x.SectionNumber == itemDto.SectionNumber);
					bool flagAlready = false;
					if (items.Where(x => x.SectionNumber == itemDto.SectionNumber).Count() > 0)
						flagAlready = true;

					if (result.Count() <= 0 && flagAlready == false)
						itemDtos.Add(itemDto);
				}

				foreach (var dto in itemDtos)
				{
					// The first project with a matching number supplies the ID, short name, owner
					// and owner information. If no project matches, those fields keep the values
					// read from the file.
					var proj = projectList.FirstOrDefault(x => x.ProjectNumber == dto.ProjectNumber);
					if (proj != null)
					{
						dto.ProjectID = proj.Id;
						dto.ProjectNameShort = proj.ProjectNameShort;
						dto.OwnerCompanyID = proj.OwnerCompanyID;
						dto.OwnerContacterID = proj.OwnerContacterID;
						dto.OwnerCompanyInformation = proj.OwnerCompanyInformation;
					}
				}

				// From here on `items` holds only the newly inserted sections, so the name pass
				// and the returned list cover new rows only.
				items = ObjectMapper.Map<List<Dtos.CreateUpdateSectionDto>, List<Section>>(itemDtos);
				await _repository.InsertManyAsync(items);
			}
			bool flagUpdateInformation = false;
			if (flagUpdateInformation)
			{
				// Companies and contacts are loaded into memory once, so the lookups inside the
				// loops do not query the database again.
				var contacterRepos = (await _contacterRepository.GetQueryableAsync()).ToList();
				var companyRepos = (await _companyRepository.GetQueryableAsync()).ToList();
				bool flagNewInform = false;
				if (flagNewInform)
				{
					List<Contacters.Dtos.CreateUpdateContacterDto> contacterListDto = new();
					List<Companys.Dtos.CreateUpdateCompanyDto> companyListDto = new();
					foreach (var itemDto in importList)
					{
						var informList = new List<string>();
						informList.Add(itemDto.OwnerCompanyInformation);
						informList.Add(itemDto.InspectCompanyInformation);
						informList.Add(itemDto.BuildCompanyInformation);
						foreach (var information in informList)
						{
							if (!string.IsNullOrEmpty(information))
							{
								// The information text is read as "company/contact name/mobile". A
								// non-empty value with fewer than two slashes makes index 1 or 2
								// throw `IndexOutOfRangeException`.
								string companyName = information.Split('/')[0];
								string contacterName = information.Split('/')[1];
								string contacterMob = information.Split('/')[2];
								if (!string.IsNullOrEmpty(companyName))
								{
									var company = companyRepos.FirstOrDefault(x => x.CompanyName == companyName);
									if (company == null)
									{
										Companys.Dtos.CreateUpdateCompanyDto newCompany = new Companys.Dtos.CreateUpdateCompanyDto();
										newCompany.CompanyName = companyName;
										companyListDto.Add(newCompany);
									}
								}
								// Contacts are matched by mobile number only. A contact whose
								// mobile is not found is queued with the combined "name/mobile"
								// text.
								if (!string.IsNullOrEmpty(contacterMob))
								{
									var contacter = contacterRepos.FirstOrDefault(x => x.ContacterMob == contacterMob);
									if (contacter == null)
									{
										Contacters.Dtos.CreateUpdateContacterDto newContacter = new Contacters.Dtos.CreateUpdateContacterDto();
										newContacter.ContacterName = contacterName;
										newContacter.ContacterMob = contacterMob;
										newContacter.ContacterInformation = contacterName + "/" + contacterMob;
										contacterListDto.Add(newContacter);
									}
								}
							}
						}
					}
					if (contacterListDto.Count > 0)
						await _contacterRepository.InsertManyAsync(ObjectMapper.Map<List<Contacters.Dtos.CreateUpdateContacterDto>, List<Contacter>>(contacterListDto));
					if (companyListDto.Count > 0)
						await _companyRepository.InsertManyAsync(ObjectMapper.Map<List<Companys.Dtos.CreateUpdateCompanyDto>, List<Company>>(companyListDto));
				}
				bool flagUpdateInform = true;
				if (flagUpdateInform)
				{
					//更新单位信息                   
					UpdateInformationsFromImport(items, importList, companyRepos, contacterRepos);
					if (sections.Count > 0)
						await _repository.UpdateManyAsync(sections);
				}
			}
			bool flagDebugPropsName = true;
			if (flagDebugPropsName)
			{
				// For each new section, the first import row with the same number decides whether
				// the section is a bid section. A bid section keeps its names; any other section
				// has its names cleared.
				foreach (var secitem in items)
				{
					//更新属性                    
					var select = importList.Where(x => x.SectionNumber == secitem.SectionNumber).FirstOrDefault();
					if (select != null)
					{
						var project = projectList.Where(x => x.ProjectNumber == select.ProjectNumber).FirstOrDefault();
						sections.Add(secitem);
						secitem.FlagBidSection = select.FlagBidSection;
						if (secitem.FlagBidSection == true)
						{
							secitem.SectionName = select.SectionName;
							secitem.SectionNameShort = select.SectionNameShort;
						}
						else
						{
							secitem.SectionName = null;
							secitem.SectionNameShort = null;
						}
						if (project != null)
						{
							secitem.ProjectID = project.Id;
							secitem.ProjectNameShort = project.ProjectNameShort;
							// Full names join the project's names with the section's. A null
							// section name adds nothing, so project "X" with a non-bid section
							// gives "X". The short form uses the project short name that was set
							// on the line before.
							secitem.FullSectionName = project.ProjectName + secitem.SectionName;
							secitem.FullSectionNameShort = secitem.ProjectNameShort + secitem.SectionNameShort;
						}
					}
				}
			}
			bool flagDebugProps = false;
			if (flagDebugProps)
			{
				//导入非空信息，更新相对应数据库表标段重复的数据
				items = UpdateProp(items, importList);
				if (sections.Count() > 0)
					await _repository.UpdateManyAsync(items);
			}
			// The total count is the number of rows that passed the duplicate filter, and the list
			// is those same entities mapped back to DTOs.
			return new PagedResultDto<Dtos.SectionDto>(itemDtos.Count, ObjectMapper.Map<List<Section>, List<Dtos.SectionDto>>(items));
		}

		#region  //自定义方法   

		/// <summary>
		/// Mutates the given section entities in place and returns the same list. Progress and
		/// amount fields are always overwritten by the matching row, while status and remarks
		/// change only when the row gives a non-empty value.
		/// </summary>
		private List<Section> UpdateProp(List<Section> items, List<Dtos.CreateUpdateSectionDto> importList)
		{
			foreach (var item in items)
			{
				var g = importList.Where(x => x.SectionNumber == item.SectionNumber).FirstOrDefault();
				if (g != null)
				{
					item.SectionSumAmountAlreadyCurrent = g.SectionSumAmountAlreadyCurrent;
					item.SectionSumAmountAlready = g.SectionSumAmountAlready;
					item.SectionProgress = g.SectionProgress;
					if (!string.IsNullOrEmpty(g.SectionStatus))
						item.SectionStatus = g.SectionStatus;
					item.WhiteListTotalNumber = g.WhiteListTotalNumber;
					item.SectionSumAmountMonth = g.SectionSumAmountMonth;
					// The acceptance date is copied only when the status after the update above
					// equals this value. That status may be the section's old status if the row
					// left status empty.
					if (item.SectionStatus == "已验收")
						item.DateSectionAcceptance = g.DateSectionAcceptance;
					if (!string.IsNullOrEmpty(g.Remarks))
						item.Remarks = g.Remarks;
				}
			}
			return items;
		}

		public async Task<PagedResultDto<Dtos.SectionDto>> ImportSectionPropData(IFormFile input)
		{
			// Changing existing sections needs the update permission rather than the create
			// permission.
			await CheckUpdatePolicyAsync();
			string moduleName = "WaterSupervision";
			string modelName = "Section";
			var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<Dtos.CreateUpdateSectionDto>().ToList();
			var items = await _repository.GetListAsync();
			// Both completion dates set below take this fixed value, not the time of the import.
			DateTime dt = new DateTime(2023, 12, 30, 0, 0, 0);
			List<Section> sections = new();
			//导入并修改现有数据库中的标段状态、累计完成金额、累计上月完成、形象进度、白名单人数、本月完成数额
			foreach (var dto in importList)
			{
				// Rows whose number matches no stored section are ignored without an error.
				var select = items.Where(x => x.SectionNumber == dto.SectionNumber).FirstOrDefault();
				if (select != null)
				{
					select.SectionSumAmountAlreadyCurrent = dto.SectionSumAmountAlreadyCurrent;
					select.SectionSumAmountAlready = dto.SectionSumAmountAlready;
					select.SectionProgress = dto.SectionProgress;
					select.WhiteListTotalNumber = dto.WhiteListTotalNumber;
					select.SectionSumAmountMonth = dto.SectionSumAmountMonth;
					if (!string.IsNullOrEmpty(dto.SectionStatus))
					{
						// A date is stamped only when the status actually changes to one of the
						// two values, so importing the same status again keeps the earlier date.
						if (select.SectionStatus != dto.SectionStatus)
						{
							if (dto.SectionStatus == "已验收")
							{
								select.DateSectionAcceptance = dt;
							}
							if (dto.SectionStatus == "已完工")
							{
								select.DateSectionComplete = dt;
							}
							select.SectionStatus = dto.SectionStatus;
						}
					}
					// The same entity is added once for each matching import row, so duplicate
					// rows in the file increase the returned count.
					sections.Add(select);
				}
				await _repository.UpdateManyAsync(sections);
			}
			return new PagedResultDto<Dtos.SectionDto>(sections.Count, ObjectMapper.Map<List<Section>, List<Dtos.SectionDto>>(sections));
		}

		/// <summary>
		/// 标段单位管理信息更新（标段管理信息）
		/// </summary>
		/// <param name="items"></param>
		/// <param name="importList"></param>
		/// <param name="companyRepos"></param>
		/// <param name="contacterRepos"></param>
		/// <returns></returns>
		private List<Section> UpdateInformationsFromImport(List<Section> items, List<Dtos.CreateUpdateSectionDto> importList, List<Company> companyRepos, List<Contacter> contacterRepos)
		{
			// Sections are collected in import order. Here a duplicate row also adds the same
			// entity again, and that entity is then processed again.
			List<Section> sections = new();
			foreach (var itemDto in importList)
			{
				var item = items.Where(x => x.SectionNumber == itemDto.SectionNumber).FirstOrDefault();
				if (item != null)
					sections.Add(item);
			}
			foreach (var item in sections)
			{
				// This lookup never returns null, because every entity in `sections` was found
				// through a row with the same number.
				var dto = importList.Where(x => x.SectionNumber == item.SectionNumber).FirstOrDefault();
				if (!string.IsNullOrEmpty(dto.OwnerCompanyInformation))
				{
					// Only the company name and mobile are taken from the text; the contact name
					// comes from the stored contact.
					string companyName = dto.OwnerCompanyInformation.Split('/')[0];
					string contacterMob = dto.OwnerCompanyInformation.Split('/')[2];
					if (!string.IsNullOrEmpty(companyName))
					{
						var company = companyRepos.Where(x => x.CompanyName == companyName).FirstOrDefault();
						if (company != null)
						{
							// For the owner, only the information text and the contact ID are set,
							// and no company ID is set. If no company matches, the contact part is
							// appended to the text the section already had.
							item.OwnerCompanyInformation = company.CompanyNameShort;
						}
					}
					if (!string.IsNullOrEmpty(contacterMob))
					{
						var contacter = contacterRepos.Where(x => x.ContacterMob == contacterMob).FirstOrDefault();
						if (contacter != null)
						{
							item.OwnerContacterID = contacter.Id;
							item.OwnerCompanyInformation = item.OwnerCompanyInformation + "/" + contacter.ContacterName + "/" + contacter.ContacterMob;
						}
					}
				}
				// The inspection part repeats the owner steps, and it also sets `InspectCompanyID`
				// when the company is found.
				if (!string.IsNullOrEmpty(dto.InspectCompanyInformation))
				{
					string companyName = dto.InspectCompanyInformation.Split('/')[0];
					string contacterMob = dto.InspectCompanyInformation.Split('/')[2];
					if (!string.IsNullOrEmpty(companyName))
					{
						var company = companyRepos.Where(x => x.CompanyName == companyName).FirstOrDefault();
						if (company != null)
						{
							item.InspectCompanyID = company.Id;
							item.InspectCompanyInformation = company.CompanyNameShort;
						}
					}
					if (!string.IsNullOrEmpty(contacterMob))
					{
						var contacter = contacterRepos.Where(x => x.ContacterMob == contacterMob).FirstOrDefault();
						if (contacter != null)
						{
							item.InspectContacterID = contacter.Id;
							item.InspectCompanyInformation = item.InspectCompanyInformation + "/" + contacter.ContacterName + "/" + contacter.ContacterMob;
						}
					}
				}
				// The build part follows the same steps, filling `BuildCompanyID` and
				// `BuildContacterID` and producing text such as "ShortName/Name/Mobile".
				if (!string.IsNullOrEmpty(dto.BuildCompanyInformation))
				{
					string companyName = dto.BuildCompanyInformation.Split('/')[0];
					string contacterMob = dto.BuildCompanyInformation.Split('/')[2];
					if (!string.IsNullOrEmpty(companyName))
					{
						var company = companyRepos.Where(x => x.CompanyName == companyName).FirstOrDefault();
						if (company != null)
						{
							item.BuildCompanyID = company.Id;
							item.BuildCompanyInformation = company.CompanyNameShort;
						}
					}
					if (!string.IsNullOrEmpty(contacterMob))
					{
						var contacter = contacterRepos.Where(x => x.ContacterMob == contacterMob).FirstOrDefault();
						if (contacter != null)
						{
							item.BuildContacterID = contacter.Id;
							item.BuildCompanyInformation = item.BuildCompanyInformation + "/" + contacter.ContacterName + "/" + contacter.ContacterMob;
						}
					}
				}
			}
			// Only the sections that matched a row are returned; sections that are not in the file
			// stay as they were.
			return sections;
		}
		#endregion
	}
}
