namespace Sylavex.WaterSupervision;

/// <summary>
/// The units and districts of the city and the headers of the reports.
/// DictSubordinate numbers the report rows: city units 101-199 roll up into 市管 (100),
/// districts 201-299 into 区管 (200), and both into 全市 (300), which lies outside both ranges.
/// A district row's key is the value of WaterManagementInformationShort ("福田", ...); city projects have "市".
/// </summary>
public static class WaterSupervisionConsts
{
    /// <summary>Report row name to row number; the last three rows are 市管, 区管 and 全市.</summary>
    public static Dictionary<string, int> DictSubordinate { get; } = new Dictionary<string, int>
    {
        { "建管中心", 101 },
        { "东江管理处", 102 },
        { "水库管理处", 103 },
        { "水务集团", 104 },
        { "市工务署", 105 },
        { "市其它", 199 },
        { "福田", 201 },
        { "罗湖", 202 },
        { "南山", 203 },
        { "盐田", 204 },
        { "宝安", 205 },
        { "龙岗", 206 },
        { "龙华", 207 },
        { "坪山", 208 },
        { "光明", 209 },
        { "大鹏", 210 },
        { "深汕", 211 },
        { "区其它", 299 },
        { "市管", 100 },
        { "区管", 200 },
        { "全市", 300 },
    };

    /// <summary>Owner company name (full or short) to the city unit (a DictSubordinate key) it reports under.</summary>
    public static Dictionary<string, string> DictCompany { get; } = new Dictionary<string, string>
    {
        { "深圳市水务工程建设管理中心", "建管中心" },
        { "市水务工程建设管理中心", "建管中心" },
        { "深圳市东江水源工程管理处", "东江管理处" },
        { "市东江水源工程管理处", "东江管理处" },
        { "深圳市铁岗石岩水库管理处", "水库管理处" },
        { "深圳市西丽水库管理处", "水库管理处" },
        { "深圳市水务（集团）有限公司", "水务集团" },
        { "深圳市水务(集团)有限公司", "水务集团" },
        { "深圳水务集团", "水务集团" },
        { "深圳市建筑工务署", "市工务署" },
        { "市建筑工务署", "市工务署" },
    };

    /// <summary>Project report column title to ReportProjectDto property.</summary>
    public static Dictionary<string, string> DictProjectReport { get; } = new Dictionary<string, string>
    {
        { "单位", "CompanyName" },
        { "项目总数", "ProjectSum" },
        { "在建", "ProjectSumBuilding" },
        { "长期停工", "ProjectSumStop" },
        { "已完工", "ProjectSumComplete" },
        { "已验收", "ProjectSumAcceptance" },
        { "水务监督项目数", "ProjectSumWater" },
        { "水务监督在建", "ProjectSumBuildingWater" },
        { "水务监督长期停工", "ProjectSumStopWater" },
        { "水务监督已完工", "ProjectSumCompleteWater" },
    };

    /// <summary>Section report column title to ReportSectionDto property.</summary>
    public static Dictionary<string, string> DictSectionReport { get; } = new Dictionary<string, string>
    {
        { "单位", "CompanyName" },
        { "项目数", "ProjectSum" },
        { "标段数", "SectionSum" },
        { "在建", "SectionSumBuilding" },
        { "长期停工", "SectionSumStop" },
        { "已完工", "SectionSumComplete" },
        { "已验收", "SectionSumAcceptance" },
        { "在建危大工程", "DangerousProjectBuildingSum" },
        { "在建风险源", "RiskSourceBuildingSum" },
        { "检查次数", "SupervisionSum" },
        { "隐患数", "HazardSum" },
        { "整改回复数", "ReplySum" },
    };

    /// <summary>Supervision report column title to ReportSupervisionDto property.</summary>
    public static Dictionary<string, string> DictSupervisionType { get; } = new Dictionary<string, string>
    {
        { "检查类型", "SupervisionTopic" },
        { "检查次数", "SupervisionSum" },
        { "市管", "BureauSum" },
        { "区管", "DistrictSum" },
    };

    /// <summary>RiskSource.RiskSourceType to ReportDangerousProjectDto property (types not listed count as OtherRisk).</summary>
    public static Dictionary<string, string> DictDangerousProjectType { get; } = new Dictionary<string, string>
    {
        { "基坑工程", "FoundationPit" },
        { "暗挖工程", "UndergroundExcavation" },
        { "模板工程及支撑体系", "FormworkSupport" },
        { "起重吊装及安装拆卸工程", "LiftingHoisting" },
        { "脚手架工程", "Scaffolding" },
        { "拆除、爆破工程", "DemolitionBlasting" },
        { "围堰工程", "Cofferdam" },
        { "水上作业", "WaterOperations" },
        { "沉井工程", "CaissonConstruction" },
        { "临时用电", "TemporaryElectricity" },
        { "其它危大工程", "Other" },
        { "防洪度汛", "FloodPlan" },
        { "有限空间作业", "ConfinedSpace" },
        { "特种设备", "SpecialEquipment" },
        { "其它风险源", "OtherRisk" },
    };

    /// <summary>Hazard.HazardType to ReportHazardDto property (types not listed count as Other).</summary>
    public static Dictionary<string, string> DictHazardType { get; } = new Dictionary<string, string>
    {
        { "人员履职", "PersonnelDuty" },
        { "风险管控", "RiskControl" },
        { "防汛防台", "FloodControl" },
        { "违法违规", "Violations" },
        { "危大工程", "DangerousProject" },
        { "安全隐患", "SafetyHazards" },
        { "用电消防", "ElectricityFire" },
        { "文明施工", "CivilizedConstruction" },
        { "质量管控", "QualityControl" },
        { "实名制", "RealName" },
        { "疫情防控", "Epidemic" },
        { "建筑废弃物", "ConstructWaste" },
        { "其它", "Other" },
    };

    /// <summary>Monthly real-name attendance report column title to ReportDictRealNameAttendanceDto property.</summary>
    public static Dictionary<string, string> DictRealNameAttendanceReport { get; } = new Dictionary<string, string>
    {
        { "单位", "CompanyName" },
        { "在建标段数", "SectionSumBuilding" },
        { "项目经理录入率", "ManagerInputRate" },
        { "项目经理平均考勤", "ManagerAttendanceAverage" },
        { "项目经理考勤达标率", "ManagerPassRate" },
        { "项目总监录入率", "SupervisionInputRate" },
        { "项目总监平均考勤", "SupervisionAttendanceAverage" },
        { "项目总监考勤达标率", "SupervisionPassRate" },
        { "标段考勤达标率", "SectionPassRate" },
    };

    /// <summary>Daily real-name attendance warning report column title to ReportDictRealNameAttendanceDto property.</summary>
    public static Dictionary<string, string> DictRealNameAttendanceWarnReport { get; } = new Dictionary<string, string>
    {
        { "单位", "CompanyName" },
        { "在建标段数", "SectionSumBuilding" },
        { "绿", "Green" },
        { "蓝", "Blue" },
        { "黄", "Yellow" },
        { "橙", "Orange" },
        { "红", "Red" },
    };
}
