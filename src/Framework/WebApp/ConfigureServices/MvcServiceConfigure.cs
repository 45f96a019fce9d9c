/*
 * Service register with Order 9 that adds MVC with controllers and views. It then lets the user's
 * build options and each discovered IAllevikMvcOptionsConfig adjust MvcOptions, and lets the user
 * adjust the IMvcBuilder. It reads the options and the build context from the singletons that
 * CreateHost sets before it queues the service callbacks.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Allevik.Framework.ScmRuntimes.ScmHostConfigurations;
using Allevik.Framework.Core.NetCore.DevProxies;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Mvc.Razor;
using Allevik.Framework.WebApp.Hosting;
using Allevik.Framework.Infrastructure;
using Allevik.Framework.Infrastructure.TypeFinders;

namespace Allevik.Framework.WebApp.ConfigureServices;

public class MvcServiceConfigure : IAllevikCoreServiceRegister
{
    public int Order => 9;
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        var applicationWorkContext = Singleton<AllevikApplicationBuildContext>.Instance;
        var localLogger = applicationWorkContext.BootstrapLogger;
        var applicationBuildOptions = Singleton<AllevikApplicationBuildOptions>.Instance;

        
        services.AddMvcCore();
        // The options lambda is deferred until MvcOptions is first resolved, so its log lines
        // appear after this method returns; by then the context's Configuration and
        // HostEnvironment have been filled in.
        var mvcBuilder = services.AddControllersWithViews(options =>
        {
            localLogger.LogInformation("Configure MvcOptions");
            applicationBuildOptions.ConfigureMvcOptions?.Invoke(options, Singleton<AllevikApplicationBuildContext>.Instance);
            // Discovered configs are created through their parameterless constructors and applied
            // by ascending Order after the user callback, so they can override it and the higher
            // Order wins.
            foreach (var mvcOptionsConfig in Singleton<ITypeFinder>.Instance.FindClassesOfType<IAllevikMvcOptionsConfig>(true)
                         .Select(x => (IAllevikMvcOptionsConfig)Activator.CreateInstance(x)).OrderBy(x => x.Order))
            {
                mvcOptionsConfig.ConfigureMvcOptions(options, applicationWorkContext.Configuration, applicationWorkContext.HostEnvironment);
            }
            localLogger.LogInformation("MvcOptions Configure Completed");
        });
        localLogger.LogInformation("Configure MvcBuilder");
        // Unlike the options callback, this runs at once on the returned builder.
        applicationBuildOptions.ConfigureMvcBuilder?.Invoke(mvcBuilder, Singleton<AllevikApplicationBuildContext>.Instance);
        localLogger.LogInformation("MvcBuilder Configure Completed");
        
    }

}
