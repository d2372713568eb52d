// Stand-in for ABP's module system (Volo.Abp.Modularity) and conventional registration.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Volo.Abp.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes ?? Type.EmptyTypes;
        }
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }
        public IConfiguration Configuration { get; }

        public ServiceConfigurationContext(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
        }
    }

    public abstract class AbpModule
    {
        private ServiceConfigurationContext _context;

        internal ServiceConfigurationContext ServiceConfigurationContext
        {
            get => _context;
            set => _context = value;
        }

        /// <summary>
        /// Modules get only this hook here, while ABP's modules also have PreConfigureServices,
        /// PostConfigureServices and application initialization hooks.
        /// </summary>
        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            _context.Services.Configure(configureOptions);
        }

        /// <summary>The modules reachable from <paramref name="startup"/> through [DependsOn], dependencies first.</summary>
        public static List<Type> FindModules(Type startup)
        {
            var result = new List<Type>();
            void Visit(Type t)
            {
                if (result.Contains(t)) return;
                foreach (var dep in t.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
                    Visit(dep);
                result.Add(t);
            }
            Visit(startup);
            return result;
        }
    }

    public static class ModuleServiceCollectionExtensions
    {
        /// <summary>
        /// Walks [DependsOn] from the startup module, registers each module assembly's app services, event handlers
        /// and I*Dependency classes, then runs each module's ConfigureServices.
        /// </summary>
        public static List<Assembly> AddAbpModules<TStartupModule>(this IServiceCollection services, IConfiguration configuration)
            where TStartupModule : AbpModule
        {
            var modules = AbpModule.FindModules(typeof(TStartupModule));
            var assemblies = modules.Select(m => m.Assembly).Distinct().ToList();
            foreach (var assembly in assemblies)
                RegisterAssembly(services, assembly);
            var context = new ServiceConfigurationContext(services, configuration);
            foreach (var moduleType in modules)
            {
                var module = (AbpModule)Activator.CreateInstance(moduleType);
                module.ServiceConfigurationContext = context;
                module.ConfigureServices(context);
            }
            return assemblies;
        }

        private static void RegisterAssembly(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                ServiceLifetime? lifetime = null;
                if (typeof(ISingletonDependency).IsAssignableFrom(type)) lifetime = ServiceLifetime.Singleton;
                else if (typeof(IScopedDependency).IsAssignableFrom(type)) lifetime = ServiceLifetime.Scoped;
                else if (typeof(ITransientDependency).IsAssignableFrom(type) || typeof(IApplicationService).IsAssignableFrom(type) ||
                         type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDistributedEventHandler<>)))
                    lifetime = ServiceLifetime.Transient;
                if (lifetime == null) continue;

                var implementation = type;
                services.Add(new ServiceDescriptor(type, sp => Create(sp, implementation), lifetime.Value));
                // Every interface from outside the core library is exposed, not just the default
                // ones ABP picks by name (IFoo for Foo); each interface resolves through the class
                // registration, so a scoped or singleton class gives the same instance under all
                // of them.
                foreach (var serviceInterface in type.GetInterfaces().Where(i => i.Assembly != typeof(object).Assembly &&
                             i != typeof(ITransientDependency) && i != typeof(IScopedDependency) && i != typeof(ISingletonDependency)))
                {
                    services.Add(new ServiceDescriptor(serviceInterface, sp => sp.GetRequiredService(implementation), lifetime.Value));
                }
            }
        }

        private static object Create(IServiceProvider provider, Type type)
        {
            var instance = ActivatorUtilities.CreateInstance(provider, type);
            // Only ApplicationService gets a property set, its ServiceProvider, while ABP fills
            // service properties through property injection.
            if (instance is ApplicationService service)
                service.ServiceProvider = provider;
            return instance;
        }
    }
}

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency
    {
    }

    public interface IScopedDependency
    {
    }

    public interface ISingletonDependency
    {
    }
}

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : Volo.Abp.Modularity.AbpModule
    {
    }
}
