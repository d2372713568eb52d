/*
 * A risk source as the services return it: its required section link, identity, type and status
 * strings, three boolean flags, and the managing district and company.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.RiskSources.Dtos;

public class RiskSourceDto : EntityDto<Guid>
{
    public Guid SectionID { get; set; }
    public string FullSectionNameShort { get; set; }
    public string CascadeId { get; set; }
    public string RiskSourceNumber { get; set; }
    public string RiskSourceName { get; set; }
    public string RiskSourceType { get; set; }
    public string RiskSourceStatus { get; set; }
    /// <summary>
    /// The flags are plain bools, so each defaults to false when it is not set.
    /// </summary>
    public bool FlagDangerousProject { get; set; }
    public bool FlagExtraDangerous { get; set; }
    public bool FlagFinish { get; set; }
    public string WaterManagementInformationShort { get; set; }
    public string ManagementCompany { get; set; }
    public string Remarks { get; set; }
}
