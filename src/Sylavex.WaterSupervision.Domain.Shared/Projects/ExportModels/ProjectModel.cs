/*
 * Maps the columns of a project import spreadsheet onto ProjectModel properties and validates the
 * parsed progress status. The class-level attribute carries the sheet name and the title and
 * header row counts. Each property's field attribute ties it to a column position, a header name
 * and a ProjectTableExportType key, and ProjectOverallStatus also names a value converter.
 * ProjectModelValidator then checks a filled model and rejects a status outside the enum.
 */
using Sylavex.ClassLibrary;
using FluentValidation;
using Sylavex.WaterSupervision.Domain.Shared;
using DocumentFormat.OpenXml.Drawing;
using System;
using Sylavex.WaterSupervision.Domain.Shared.Resources;
namespace Sylavex.WaterSupervision.Projects.ExportModels;

/// <summary>
/// Name and SheetName are both "项目导入", with 5 title rows and 1 header row recorded for the sheet.
/// ColumnIndex runs 0 to 14 without gaps across the fifteen properties, so inserting a column means
/// shifting every later index. Column keys need not match property names:
/// WorkTaskSelectDistrictText uses the WorkTaskSelectDistrict key and WorkTaskRescuerText uses
/// WorkTaskRescuer.
/// </summary>
[ExcelImportEntity(Name = "项目导入", SheetName = "项目导入", TitleRows = 5, HeadRows = 1)]
public class ProjectModel
{
    /// <summary>
    /// Z.项目名称
    /// </summary>
    [ExcelImportEntityField(Name = "项目名称", EntityType = typeof(string), Column = nameof(ProjectTableExportType.ProjectName), ColumnIndex = 0)]
    public string? ProjectName { get; set; }

    /// <summary>
    /// AF.（工作任务）项目名称-风险源与重大隐患
    /// </summary>
    [ExcelImportEntityField(Name = "（工作任务）项目名称-风险源与重大隐患", EntityType = typeof(string), Column = nameof(ProjectTableExportType.TaskProjectNameShort), ColumnIndex = 1)]
    public string? TaskProjectNameShort { get; set; }

    /// <summary>
    /// Z.进度状态
    /// </summary>
    [ExcelImportEntityField(Name = "进度状态", EntityType = typeof(ProjectOverallStatus), Column = nameof(ProjectTableExportType.ProjectOverallStatus), ColumnIndex = 2, ConvertValue = Excel.ProjectOverallStatusKey.GetValues_String)]
    public ProjectOverallStatus? ProjectOverallStatus { get; set; }

    /// <summary>
    /// （工作任务）所在区（县）
    /// </summary>
    [ExcelImportEntityField(Name = "所在区（县）", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskSelectDistrict), ColumnIndex = 3)]
    public string? WorkTaskSelectDistrictText { get; set; }

    /// <summary>
    /// （工作任务）建设单位
    /// </summary>
    [ExcelImportEntityField(Name = "建设单位", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskBuiltBy), ColumnIndex = 4)]
    public string? WorkTaskBuiltBy { get; set; }

    /// <summary>
    /// （工作任务）建设单位-简称
    /// </summary>
    [ExcelImportEntityField(Name = "建设单位-简称", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskBuiltByShort), ColumnIndex = 5)]
    public string? WorkTaskBuiltByShort { get; set; }

    /// <summary>
    /// （工作任务）项目负责人
    /// </summary>
    [ExcelImportEntityField(Name = "项目负责人", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskProjectManager), ColumnIndex = 6)]
    public string? WorkTaskProjectManager { get; set; }

    /// <summary>
    /// （工作任务）监管单位
    /// </summary>
    [ExcelImportEntityField(Name = "监管单位", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskSupervisionUnit), ColumnIndex = 7)]
    public string? WorkTaskSupervisionUnit { get; set; }

    /// <summary>
    /// （工作任务）建设单位-联系人及电话
    /// </summary>
    [ExcelImportEntityField(Name = "联系人及电话", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskBuiltByContactInfoShort), ColumnIndex = 8)]
    public string? WorkTaskBuiltByContactInfoShort { get; set; }

    /// <summary>
    /// （工作任务）负责人及联系电话
    /// </summary>
    [ExcelImportEntityField(Name = "负责人及手机", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskRescuer), ColumnIndex = 9)]
    public string? WorkTaskRescuerText { get; set; }

	/// <summary>
	/// （工作任务）上次监督日期
	/// </summary>
    [ExcelImportEntityField(Name = "上次监督日期", EntityType = typeof(DateTime), Column = nameof(ProjectTableExportType.WorkTaskLastSupervisionDate), ColumnIndex = 10)]
    public DateTime? WorkTaskLastSupervisionDate { get; set; }

 	/// <summary>
	/// （工作任务）下次监督日期
	/// </summary>
    [ExcelImportEntityField(Name = "下次监督日期", EntityType = typeof(DateTime), Column = nameof(ProjectTableExportType.WorkTaskNextSupervisionDate), ColumnIndex = 11)]
    public DateTime? WorkTaskNextSupervisionDate { get; set; }
    
    /// <summary>
    /// （工作任务）是否属于其他企业
    /// </summary>
    [ExcelImportEntityField(Name = "是否属于邢台市辖区内的企业", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskBelongToOtherEnterpriseText), ColumnIndex = 12)]
    public string? WorkTaskBelongToOtherEnterpriseText { get; set; }

    /// <summary>
    /// （工作任务）实际所属企业名称
    /// </summary>
    [ExcelImportEntityField(Name = "实际所属企业名称", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskActualBelongToEnterprise), ColumnIndex = 13)]
    public string? WorkTaskActualBelongToEnterprise { get; set; }

    /// <summary>
    /// （工作任务）后期跟进确认是否属于邢台市辖区内的企业
    /// </summary>
    [ExcelImportEntityField(Name = "后期跟进确认是否属于邢台市辖区内的企业", EntityType = typeof(string), Column = nameof(ProjectTableExportType.WorkTaskBelongToOtherEnterpriseConfirmText), ColumnIndex = 14)]
    public string? WorkTaskBelongToOtherEnterpriseConfirmText { get; set; }
}

/// <summary>
/// Validation rules for a ProjectModel filled from an imported row; it holds a single rule.
/// </summary>
public class ProjectModelValidator : AbstractValidator<ProjectModel>
{
    /// <summary>
    /// Rules are registered in the constructor, as FluentValidation's AbstractValidator expects, so
    /// every new validator instance carries them.
    /// </summary>
    public ProjectModelValidator()
    {
        // IsInEnum rejects a numeric status that is not a defined ProjectOverallStatus member. The
        // triple braces in the interpolated string yield literal braces around the property name,
        // so the message starts with {ProjectOverallStatus} followed by the Chinese text listing
        // the allowed options.
        RuleFor(model => model.ProjectOverallStatus).IsInEnum().WithMessage($"{{{nameof(ProjectModel.ProjectOverallStatus)}}}不在指定的选项中（完工或进行中）");
    }
}
