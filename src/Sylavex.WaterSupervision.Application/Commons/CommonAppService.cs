/*
 * Provides shared application-service operations: two fixed sample results, delegation of
 * uploaded-file export to a class library, a token kept in the distributed cache under one fixed
 * key, and restriction of queries to the current user's organizations. FilterByCascadeIds first
 * reads the user's roles and skips filtering for three role names. Otherwise it looks up the
 * user's organization links, maps them to cascade ids, and unions one prefix filter per id. Both
 * lookups find the user by the current email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.commons;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.Commons;

public class CommonAppService : WaterSupervisionAppService, ICommonAppService
{

    protected IdentityUserManager UserManager { get; }
    private readonly IRepository<Organization, Guid> _orgRepository;
    private readonly IRepository<UserOrganization> _userOrgsRepository;
    private readonly IDistributedCache<SwjTokenDto> _swjTokenCache;


    public CommonAppService(IdentityUserManager userManager, IRepository<Organization, Guid> orgRepository,
        IDistributedCache<SwjTokenDto> swjTokenCache, IRepository<UserOrganization> userOrgsRepository)
    {
        UserManager = userManager;
        _orgRepository = orgRepository;
        _userOrgsRepository = userOrgsRepository;
        _swjTokenCache = swjTokenCache;
    }

    public Task<CommonDto> GetSampleAsync()
    {
        return Task.FromResult(
            new CommonDto
            {
                Value = 42
            }
        );
    }

    [Authorize]
    public Task<CommonDto> GetAuthorizedAsync()
    {
        return Task.FromResult(
            new CommonDto
            {
                Value = 42
            }
        );
    }

    public string ExportFromUpload(string modelName, IFormFile file)
    {
        // The module name is fixed, so only the model name and file vary per call.
        var fileName = SylavexClassLibrary.ExportFromUpload("WaterSupervision", modelName, file);
        return fileName;
    }

    public async Task<SwjTokenDto> GetSwjToken()
    {
        // Reads the same fixed key that PutSwjToken writes.
        var dto = await _swjTokenCache.GetAsync("SwjTokenDto").ConfigureAwait(false);
        return dto;
    }

    /// <summary>
    /// The expiration argument is stored only as data on the DTO and does not affect the cache
    /// entry's lifetime.
    /// </summary>
    public async Task<SwjTokenDto> PutSwjToken(string token = "", int expiration = 0)
    {
        var dto = new SwjTokenDto();
        dto.Token = token;
        dto.Expiration = expiration;
        // The entry expires seven days after each write, whatever expiration was passed.
        await _swjTokenCache.SetAsync("SwjTokenDto", dto, new DistributedCacheEntryOptions
        {
            AbsoluteExpiration = DateTimeOffset.Now.AddDays(7)
        }).ConfigureAwait(false);
        return dto;
    }

    private async Task<List<string>> GetCurrentUserCascadeIds()
    {

        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email).ConfigureAwait(false);
        // User-organization links give the organization ids, which are then matched against the
        // organization table by Id to get their cascade ids.
        var orgIds = (await _userOrgsRepository.GetQueryableAsync().ConfigureAwait(false)).Where(_ => _.UserId == currentUser.Id)
            .Select(_ => _.OrganizationId).ToList();
        var cascadedIds = (await _orgRepository.GetQueryableAsync().ConfigureAwait(false)).Where("it.Id in @0 ", orgIds).Select(x => x.CascadeId)
            .ToList();
        // The ".x." placeholder keeps the list non-empty, so a user with no organizations gets a
        // filtered query rather than a null result or no filter.
        if (cascadedIds == null || cascadedIds.Count == 0)
        {
            cascadedIds = new List<string>();
            cascadedIds.Add(".x.");
        }

        return cascadedIds;
    }

    private async Task<IList<string>> GetCurrentUserRoles()
    {
        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email).ConfigureAwait(false);
        var currentRoles = await UserManager.GetRolesAsync(currentUser).ConfigureAwait(false);
        return currentRoles;
    }


    public async Task<IQueryable<T>> FilterByCascadeIds<T>(IQueryable<T> query, bool flagCascadeId = true)
        where T : ICascadedId
    {
        var currentRoles = await GetCurrentUserRoles().ConfigureAwait(false);
        // Role names must match exactly; any single match turns filtering off even when the caller
        // asked for it.
        var admins = currentRoles.Where(x => x.Equals("建管处") || x.Equals("admin") || x.Equals("建管-监督站"));
        if (admins.Count() > 0)
            flagCascadeId = false;
        if (flagCascadeId)
        {
            IQueryable<T> resultQuery = null;
            var cascadedIds = (await GetCurrentUserCascadeIds().ConfigureAwait(false));
            if (cascadedIds != null)
                foreach (var cascadeId in cascadedIds)
                {
                    // Each cascade id acts as a prefix, and rows with a null or empty CascadeId
                    // never match; for ids "A" and "B" the result is rows starting with "A"
                    // unioned with rows starting with "B".
                    var usedQuery = query.Where(x =>
                        !string.IsNullOrEmpty(x.CascadeId) && x.CascadeId.StartsWith(cascadeId));
                    if (resultQuery != null)
                        resultQuery = resultQuery.Union(usedQuery);
                    else
                        resultQuery = usedQuery;
                }

            return resultQuery;
        }
        else
        {
            return query;
        }
    }
}
