namespace Sylavex.WaterSupervision.WhiteLists.Dtos;

/// <summary>What creates or updates a WhiteList; also the row type of its text import.</summary>
public class CreateUpdateWhiteListDto
{
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
}
