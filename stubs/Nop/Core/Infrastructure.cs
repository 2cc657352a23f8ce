// Stand-in for nopCommerce (Nop.Core.Configuration, Nop.Core.Infrastructure): settings marker,
// service locator and the startup contract a plugin implements.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose public properties are stored as settings.</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Configures services and the pipeline at start.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>Resolves services outside of constructor injection: from the current request's
    /// scope when there is one, else from a new scope of the root provider.</summary>
    public class EngineContext
    {
        public static EngineContext Current { get; } = new();

        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var accessor = ServiceProvider?.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
            var provider = accessor?.HttpContext?.RequestServices ?? ServiceProvider.CreateScope().ServiceProvider;
            return provider.GetService(type);
        }
    }
}
