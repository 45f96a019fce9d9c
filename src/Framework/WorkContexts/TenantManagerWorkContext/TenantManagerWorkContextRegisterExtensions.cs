/*
 * Registers the tenant-manager work context on an IServiceCollection through a single extension
 * call.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Allevik.Framework.WorkContexts.TenantManagerWorkContext
{
    public static class TenantManagerWorkContextRegisterExtensions
    {
        public static void AddTenantWorkContext(this IServiceCollection services)
        {
            // Type arguments give the reading interface, the setter interface and the factory
            // class that is generic over TenantManagerWorkContext.
            services.AddCustomWorkContext<ITenantManagerWorkContext, ITenantManagerWorkContextSetter, TenantManagerWorkContextFactory>();
        }
    }
}
