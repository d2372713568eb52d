/*
 * Base application service that points localization at WaterSupervisionResource and object mapping
 * at this module's AutoMapper profiles.
 */
using Sylavex.WaterSupervision.Localization;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision;

public abstract class WaterSupervisionAppService : ApplicationService
{
    protected WaterSupervisionAppService()
    {
        LocalizationResource = typeof(WaterSupervisionResource);
        ObjectMapperContext = typeof(WaterSupervisionApplicationModule);
    }
}
