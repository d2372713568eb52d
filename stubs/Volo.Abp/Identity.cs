// Stand-in for ABP's current user (Volo.Abp.Users) and identity module (Volo.Abp.Identity),
// handed on to ASP.NET Core Identity.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string UserName { get; }
        string Email { get; }
        string[] Roles { get; }
        Claim FindClaim(string claimType);
    }

    public class CurrentUser : ICurrentUser
    {
        private readonly IHttpContextAccessor _accessor;

        public CurrentUser(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        private ClaimsPrincipal Principal => _accessor.HttpContext?.User;

        public bool IsAuthenticated => Principal?.Identity?.IsAuthenticated == true;
        public Guid? Id => Guid.TryParse(FindClaim(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
        public string UserName => FindClaim(ClaimTypes.Name)?.Value;
        public string Email => FindClaim(ClaimTypes.Email)?.Value;
        public string[] Roles => Principal?.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray() ?? Array.Empty<string>();
        public Claim FindClaim(string claimType) => Principal?.FindFirst(claimType);
    }
}

namespace Volo.Abp.Identity
{
    public class IdentityUser : IdentityUser<Guid>
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Takes no id and gets a fresh random Guid through the parameterless constructor, unlike
        /// ABP's IdentityUser, whose constructor requires the id and also takes a tenant id.
        /// </summary>
        public IdentityUser(string userName, string email) : this()
        {
            UserName = userName;
            Email = email;
        }
    }

    public class IdentityRole : IdentityRole<Guid>
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Likewise takes no id, where ABP's IdentityRole constructor requires one.
        /// </summary>
        public IdentityRole(string name) : this()
        {
            Name = name;
        }
    }

    public class IdentityUserManager : UserManager<IdentityUser>
    {
        public IdentityUserManager(IUserStore<IdentityUser> store, IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<IdentityUser> passwordHasher, IEnumerable<IUserValidator<IdentityUser>> userValidators,
            IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors, IServiceProvider services, ILogger<UserManager<IdentityUser>> logger)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
        }
    }
}

namespace Volo.Abp.Identity.EntityFrameworkCore
{
    public class AbpIdentityEntityFrameworkCoreModule : Volo.Abp.Modularity.AbpModule
    {
    }
}
