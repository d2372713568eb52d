// Stand-in for the maker's user-and-organisation centre (Sylavex.CommonService): the signed-in user's organisation.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Sylavex.CommonService.Users;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Sylavex.CommonService.Identities
{
    public static class CurrentUserOrganizationExtensions
    {
        public const string OrganizationUnitIdClaim = "organization_unit_id";

        /// <summary>The organisation the signed-in user belongs to, or null.</summary>
        public static Guid? GetOrganizationUnitId(this ICurrentUser currentUser)
        {
            return Guid.TryParse(currentUser.FindClaim(OrganizationUnitIdClaim)?.Value, out var id) ? id : null;
        }
    }

    /// <summary>Adds the user's organisation to the signed-in user's claims.</summary>
    public class OrganizationClaimsTransformation : IClaimsTransformation, ITransientDependency
    {
        private readonly IRepository<UserOrganization> _userOrganizations;

        public OrganizationClaimsTransformation(IRepository<UserOrganization> userOrganizations)
        {
            _userOrganizations = userOrganizations;
        }

        public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            if (principal.HasClaim(c => c.Type == CurrentUserOrganizationExtensions.OrganizationUnitIdClaim) ||
                !Guid.TryParse(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var userId))
                return principal;
            var membership = (await _userOrganizations.GetQueryableAsync()).FirstOrDefault(x => x.UserId == userId);
            if (membership != null)
                principal.AddIdentity(new ClaimsIdentity(new[]
                    { new Claim(CurrentUserOrganizationExtensions.OrganizationUnitIdClaim, membership.OrganizationId.ToString()) }));
            return principal;
        }
    }
}

namespace Sylavex.CommonService.EntityFrameworkCore
{
    public class CommonServiceEntityFrameworkCoreModule : Volo.Abp.Modularity.AbpModule
    {
    }
}
