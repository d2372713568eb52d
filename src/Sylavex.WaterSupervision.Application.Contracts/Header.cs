namespace Sylavex.WaterSupervision;

/// <summary>A report column: its title and the camel-cased name of the row property it shows.</summary>
public class Header
{
    public string title { get; set; }
    public string value { get; set; }
}
