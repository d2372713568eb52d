// Stand-in for ABP's ASP.NET Core integration: the conventional HTTP API over app services, the unit of work
// around each call, the error answers, and a plain sign-in (HTTP Basic against the identity store) in place
// of the auth server. Every permission name is granted to any signed-in user.
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using IdentityRole = Volo.Abp.Identity.IdentityRole;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore
{
    public static class AbpApplicationExtensions
    {
        /// <summary>Loads the modules from <typeparamref name="TStartupModule"/> and everything the HTTP API needs.</summary>
        public static IServiceCollection AddAbpApplication<TStartupModule>(this IServiceCollection services, IConfiguration configuration)
            where TStartupModule : AbpModule
        {
            services.AddHttpContextAccessor();
            services.AddDistributedMemoryCache();
            services.AddTransient(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            services.AddScoped<InProcessDistributedEventBus>();
            services.AddScoped<IDistributedEventBus>(sp => sp.GetRequiredService<InProcessDistributedEventBus>());
            services.TryAddScoped<IUnitOfWork, DbContextUnitOfWork>();
            services.AddTransient<ICurrentUser, CurrentUser>();
            services.AddSingleton<IAsyncQueryableExecuter, AsyncQueryableExecuter>();

            services.AddIdentityCore<IdentityUser>(o =>
                {
                    // Passwords here need no upper-case letter and no symbol; ASP.NET Core
                    // Identity's own defaults require both, as well as a digit, a lower-case
                    // letter and six characters, and those last three rules still apply.
                    o.Password.RequireNonAlphanumeric = false;
                    o.Password.RequireUppercase = false;
                    o.User.RequireUniqueEmail = false;
                })
                .AddRoles<IdentityRole>()
                .AddUserManager<IdentityUserManager>();

            services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
            services.AddAuthorization();
            services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();

            var assemblies = services.AddAbpModules<TStartupModule>(configuration);

            var mvc = services.AddControllers(options =>
            {
                options.Conventions.Add(new AbpServiceConvention());
                options.Filters.Add<AbpUnitOfWorkFilter>();
                options.Filters.Add<AbpExceptionFilter>();
            });
            mvc.AddJsonOptions(o => o.JsonSerializerOptions.IncludeFields = true); // value tuples that services return
            foreach (var assembly in assemblies)
                mvc.AddApplicationPart(assembly);
            mvc.ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new AppServiceControllerFeatureProvider()));
            services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
            return services;
        }

        public static WebApplication UseAbp(this WebApplication app)
        {
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            return app;
        }
    }

    public class AppServiceControllerFeatureProvider : ControllerFeatureProvider
    {
        /// <summary>
        /// Every public, concrete, non-generic app service in the application parts becomes a
        /// controller here, and a class-level [RemoteService(false)] does not hide it; ABP exposes
        /// only assemblies registered with ConventionalControllers.Create and skips services marked
        /// [RemoteService(false)].
        /// </summary>
        protected override bool IsController(TypeInfo typeInfo) =>
            typeInfo.IsClass && typeInfo.IsPublic && !typeInfo.IsAbstract && !typeInfo.IsGenericType &&
            typeof(IApplicationService).IsAssignableFrom(typeInfo);
    }

    /// <summary>ABP's conventional routes: /api/app/{service}/[{id}/]{action}, the verb from the method name.</summary>
    public class AbpServiceConvention : IApplicationModelConvention
    {
        private static readonly (string Verb, string[] Prefixes)[] Verbs =
        {
            ("GET", new[] { "GetList", "GetAll", "Get" }),
            ("PUT", new[] { "Put", "Update" }),
            ("DELETE", new[] { "Delete", "Remove" }),
            ("POST", new[] { "Create", "Add", "Insert", "Post" }),
            ("PATCH", new[] { "Patch" }),
        };

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                if (!typeof(IApplicationService).IsAssignableFrom(controller.ControllerType)) continue;
                var name = controller.ControllerType.Name;
                foreach (var suffix in new[] { "AppService", "ApplicationService", "Service" })
                    if (name.EndsWith(suffix)) { name = name[..^suffix.Length]; break; }
                controller.ControllerName = name;
                // The class's attributes ([Authorize] ...) go on each action, since the class's selectors are dropped.
                var classMetadata = controller.Selectors.SelectMany(s => s.EndpointMetadata).Distinct().ToList();
                controller.Selectors.Clear();

                foreach (var action in controller.Actions.ToList())
                {
                    var remote = action.ActionMethod.GetCustomAttribute<RemoteServiceAttribute>();
                    if (remote != null && !remote.IsEnabled || action.ActionMethod.IsGenericMethod)
                    {
                        controller.Actions.Remove(action);
                        continue;
                    }
                    ConfigureAction(name, action);
                    for (var i = 0; i < classMetadata.Count; i++) action.Selectors[0].EndpointMetadata.Insert(i, classMetadata[i]);
                }
            }
        }

        private static void ConfigureAction(string controllerName, ActionModel action)
        {
            var methodName = action.ActionMethod.Name;
            if (methodName.EndsWith("Async")) methodName = methodName[..^5];
            var verb = "POST";
            foreach (var (v, prefixes) in Verbs)
            {
                var prefix = prefixes.FirstOrDefault(p => methodName.StartsWith(p));
                if (prefix == null) continue;
                verb = v;
                methodName = methodName[prefix.Length..];
                break;
            }

            var explicitVerb = action.Attributes.OfType<Microsoft.AspNetCore.Mvc.Routing.HttpMethodAttribute>().FirstOrDefault();
            if (explicitVerb != null) verb = explicitVerb.HttpMethods.First();

            var hasRoute = action.Selectors.Any(s => s.AttributeRouteModel != null);
            var template = "api/app/" + controllerName.ToKebabCase();
            // A route the action declares is appended to api/app/{service}/ here; ABP keeps such
            // an attribute route as written.
            if (hasRoute)
            {
                template += "/" + action.Selectors.First(s => s.AttributeRouteModel != null).AttributeRouteModel.Template;
            }
            else
            {
                if (action.Parameters.Any(p => p.ParameterName == "id")) template += "/{id}";
                if (methodName.Length > 0) template += "/" + methodName.ToKebabCase();
            }

            // One selector, keeping the endpoint metadata ([Authorize], [AllowAnonymous]) that MVC gathered.
            var selector = action.Selectors.FirstOrDefault() ?? new SelectorModel();
            action.Selectors.Clear();
            action.Selectors.Add(selector);
            selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template));
            selector.ActionConstraints.Clear();
            selector.ActionConstraints.Add(new HttpMethodActionConstraint(new[] { verb }));
            foreach (var old in selector.EndpointMetadata.OfType<Microsoft.AspNetCore.Routing.HttpMethodMetadata>().ToList())
                selector.EndpointMetadata.Remove(old);
            selector.EndpointMetadata.Add(new Microsoft.AspNetCore.Routing.HttpMethodMetadata(new[] { verb }));

            var bodyUsed = false;
            foreach (var parameter in action.Parameters)
            {
                if (parameter.BindingInfo?.BindingSource != null)
                {
                    bodyUsed |= parameter.BindingInfo.BindingSource == BindingSource.Body;
                    continue;
                }
                var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                BindingSource source;
                if (parameter.ParameterName == "id" && !hasRoute) source = BindingSource.Path;
                else if (typeof(IFormFile).IsAssignableFrom(type) || typeof(IFormFileCollection).IsAssignableFrom(type)) source = BindingSource.FormFile;
                else if (IsSimple(type)) source = BindingSource.Query;
                else if (verb != "GET" && !bodyUsed) { source = BindingSource.Body; bodyUsed = true; }
                else source = BindingSource.Query;
                parameter.BindingInfo = new BindingInfo { BindingSource = source };
            }
        }

        private static bool IsSimple(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) ||
            type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
    }

    /// <summary>Saves the request's unit of work after a successful app-service call, then delivers its events.</summary>
    public class AbpUnitOfWorkFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var executed = await next();
            if (executed.Exception != null && !executed.ExceptionHandled) return;
            var provider = context.HttpContext.RequestServices;
            var unitOfWork = provider.GetRequiredService<IUnitOfWork>();
            await unitOfWork.SaveChangesAsync();
            await provider.GetRequiredService<InProcessDistributedEventBus>().DeliverPendingAsync(provider, unitOfWork);
        }
    }

    /// <summary>ABP's error answers: 400 for a UserFriendlyException, 401/403 for a refused permission, 404 for a missing entity.</summary>
    public class AbpExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var exception = context.Exception is TargetInvocationException { InnerException: not null } t ? t.InnerException : context.Exception;
            int status;
            switch (exception)
            {
                // ABP answers a UserFriendlyException, like any business exception, with 403; this
                // stub gives 400.
                case UserFriendlyException: status = 400; break;
                case AbpAuthorizationException:
                    status = context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401; break;
                case EntityNotFoundException: status = 404; break;
                default:
                    context.HttpContext.RequestServices.GetRequiredService<ILogger<AbpExceptionFilter>>()
                        .LogError(exception, "Unhandled error in {Action}", context.ActionDescriptor.DisplayName);
                    status = 500; break;
            }
            // Each handled exception's own message goes to the client here, with no code, details
            // or validation errors; ABP sends only user-friendly messages by default and replaces
            // others with a general one.
            context.Result = new ObjectResult(new { error = new { message = exception.Message } }) { StatusCode = status };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>Every permission name is a policy that any signed-in user meets.</summary>
    public class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options)
        {
        }

        public override async Task<AuthorizationPolicy> GetPolicyAsync(string policyName) =>
            await base.GetPolicyAsync(policyName) ?? new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
    }

    /// <summary>HTTP Basic sign-in, checked against the identity store by user name or e-mail.</summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Basic";
        private readonly IdentityUserManager _userManager;

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, IdentityUserManager userManager) : base(options, logger, encoder)
        {
            _userManager = userManager;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
                !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
                return AuthenticateResult.NoResult();
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            }
            catch (FormatException)
            {
                return AuthenticateResult.Fail("Malformed credentials");
            }
            if (parts.Length != 2) return AuthenticateResult.Fail("Malformed credentials");
            var user = await _userManager.FindByNameAsync(parts[0]) ?? await _userManager.FindByEmailAsync(parts[0]);
            if (user == null || !await _userManager.CheckPasswordAsync(user, parts[1]))
                return AuthenticateResult.Fail("Invalid user name or password");

            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new(ClaimTypes.Name, user.UserName ?? ""),
                new(ClaimTypes.Email, user.Email ?? ""),
            };
            claims.AddRange((await _userManager.GetRolesAsync(user)).Select(r => new Claim(ClaimTypes.Role, r)));
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.Headers.WWWAuthenticate = "Basic realm=\"WaterSupervision\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
