/*
 * Registers the tenant work context with the core service setup, binding IWorkContext and
 * IWorkContextSetter to contexts that DefaultWorkContextFactory builds.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Allevik.Framework.TenantWorkContexts;
using Allevik.Framework.WorkContexts;

namespace Allevik.Framework.WorkContexts.TenantWorkContexts;

public class WorkContextRegister : IAllevikCoreServiceRegister
{
    public int Order => 100;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        // Reader and setter are bound through one factory.
        services.AddCustomWorkContext<IWorkContext, IWorkContextSetter, DefaultWorkContextFactory>();
    }
}
