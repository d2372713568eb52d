/*
 * Counts one unit's dangerous works per type for the report and derives the row total on read
 * rather than storing it.
 */
namespace Sylavex.WaterSupervision;

/// <summary>A row of the dangerous-works report: one unit, one count per type (property names are the values of WaterSupervisionConsts.DictDangerousProjectType).</summary>
public class ReportDangerousProjectDto
{
    public int ReportNumber { get; set; }
    public string CompanyName { get; set; }
    public int FoundationPit { get; set; }
    public int UndergroundExcavation { get; set; }
    public int FormworkSupport { get; set; }
    public int LiftingHoisting { get; set; }
    public int Scaffolding { get; set; }
    public int DemolitionBlasting { get; set; }
    public int Cofferdam { get; set; }
    public int WaterOperations { get; set; }
    public int CaissonConstruction { get; set; }
    public int TemporaryElectricity { get; set; }
    public int Other { get; set; }
    /// <summary>
    /// FloodPlan through OtherRisk are added into Sum together with the eleven columns before them.
    /// </summary>
    public int FloodPlan { get; set; }
    public int ConfinedSpace { get; set; }
    public int SpecialEquipment { get; set; }
    public int OtherRisk { get; set; }

    /// <summary>
    /// Recomputed from all fifteen counts on each read and has no setter; for example,
    /// FoundationPit 2, Scaffolding 3 and the rest 0 give 5.
    /// </summary>
    public int Sum => FoundationPit + UndergroundExcavation + FormworkSupport + LiftingHoisting + Scaffolding +
                      DemolitionBlasting + Cofferdam + WaterOperations + CaissonConstruction + TemporaryElectricity +
                      Other + FloodPlan + ConfinedSpace + SpecialEquipment + OtherRisk;
}
