namespace Sylavex.WaterSupervision;

/// <summary>A row of the hazards report: one unit, its inspections and one count per hazard type (property names are the values of WaterSupervisionConsts.DictHazardType).</summary>
public class ReportHazardDto
{
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int SupervisionSum { get; set; }
    public int PersonnelDuty { get; set; }
    public int RiskControl { get; set; }
    public int FloodControl { get; set; }
    public int Violations { get; set; }
    public int DangerousProject { get; set; }
    public int SafetyHazards { get; set; }
    public int ElectricityFire { get; set; }
    public int CivilizedConstruction { get; set; }
    public int QualityControl { get; set; }
    public int RealName { get; set; }
    public int Epidemic { get; set; }
    public int ConstructWaste { get; set; }
    public int Other { get; set; }

    public int Sum => PersonnelDuty + RiskControl + FloodControl + Violations + DangerousProject + SafetyHazards +
                      ElectricityFire + CivilizedConstruction + QualityControl + RealName + Epidemic + ConstructWaste + Other;
}
