namespace Sylavex.WaterSupervision.Localization;

/// <summary>The program's texts; they stand in Localization/WaterSupervision/WaterSupervisionResource.json.</summary>
public class WaterSupervisionResource
{
}
