/*
 * A light Contacter record for pickers: id, number, name and mobile, plus ContacterInformation as
 * one display string.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Contacters.Dtos;

/// <summary>A Contacter in a select list.</summary>
public class ContacterSelectDto : EntityDto<Guid>
{
    public string ContacterNumber { get; set; }
    public string ContacterName { get; set; }
    public string ContacterMob { get; set; }
    /// <summary>"name/mobile".</summary>
    public string ContacterInformation { get; set; }
}
