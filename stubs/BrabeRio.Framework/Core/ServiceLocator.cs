// Stand-in for the maker's BrabeRio.Core service locator (not served by any registry):
// the host sets App.Configuration and App.Services when it starts.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrabeRio.Core
{
    public static class ServiceLocator
    {
        public static AppServices App { get; } = new();
    }

    public class AppServices
    {
        public IConfiguration? Configuration { get; set; }

        public IServiceProvider? Services { get; set; }

        public HttpContext? HttpContext => GetService<IHttpContextAccessor>()?.HttpContext;

        public T? GetService<T>() where T : class => Services?.GetService<T>();
    }
}

namespace BrabeRio.Core.AppStartup
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;

    /// <summary>The base of the startup classes that the framework host finds and runs.</summary>
    public abstract class AppStartup
    {
        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }
    }
}

namespace BrabeRio.Core.DependencyInjection
{
    /// <summary>Marker: the host registers such classes scoped, as themselves and as their interfaces.</summary>
    public interface IScoped
    {
    }
}

namespace BrabeRio.Core.Exception
{
    /// <summary>An exception whose message is meant for the client.</summary>
    public class AppFriendlyException : System.Exception
    {
    }
}
