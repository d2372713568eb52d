namespace Sylavex.WaterSupervision.SectionNewContacters.Dtos;

/// <summary>What creates or updates a SectionNewContacter; also the row type of its text import.</summary>
public class CreateUpdateSectionNewContacterDto
{
    public string CascadeId { get; set; }
    public string Number { get; set; }
    public Guid? SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    /// <summary>On import: the section number to match.</summary>
    public string Remarks { get; set; }
}
