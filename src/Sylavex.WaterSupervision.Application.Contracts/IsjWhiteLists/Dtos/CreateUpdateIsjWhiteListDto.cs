namespace Sylavex.WaterSupervision.IsjWhiteLists.Dtos;

/// <summary>What creates or updates a IsjWhiteList; also the row type of its text import.</summary>
public class CreateUpdateIsjWhiteListDto
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
