using Volo.Abp.Domain.Entities;

namespace Sylavex.WaterSupervision.Projects;

/// <summary>A project status type of the older status-code model; a project's ProjectStatusCode names one.</summary>
public class EquipmentType : AggregateRoot<Guid>
{
    public string EquipmentTypeCode { get; set; }
}

/// <summary>建设单位 of a project in the older status-code model.</summary>
public class BuildUnit : AggregateRoot<Guid>
{
    public Guid ProjectId { get; set; }
    public string UnitName { get; set; }
}

/// <summary>A region (district) by code, under its parent's code; a project's DistrictCode names one.</summary>
public class Country : AggregateRoot<Guid>
{
    public string Code { get; set; }
    public string Parent { get; set; }
    public string Name { get; set; }
}
