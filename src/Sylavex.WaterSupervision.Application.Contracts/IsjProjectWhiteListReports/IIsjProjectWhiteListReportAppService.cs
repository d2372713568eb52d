/*
 * Declares CRUD for IsjProjectWhiteListReport records; lists take GetInputDto, and create and
 * update share one input type.
 */
using Sylavex.WaterSupervision.IsjProjectWhiteListReports.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.IsjProjectWhiteListReports;

public interface IIsjProjectWhiteListReportAppService : ICrudAppService<IsjProjectWhiteListReportDto, Guid, GetInputDto, CreateUpdateIsjProjectWhiteListReportDto, CreateUpdateIsjProjectWhiteListReportDto>
{}
