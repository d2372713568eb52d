/*
 * A light location for pickers: id, number and name.
 */
using Volo.Abp.Application.Dtos;

namespace Sylavex.WaterSupervision.Locations.Dtos;

public class LocationSelectDto : EntityDto<Guid>
{
    public string LocationNumber { get; set; }
    public string LocationName { get; set; }
}
