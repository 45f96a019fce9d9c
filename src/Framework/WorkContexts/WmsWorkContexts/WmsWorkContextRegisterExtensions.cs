/*
 * Lets a host register the WMS work context, binding IWmsWorkContext and its setter to
 * WmsWorkContextFactory.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Allevik.Framework.WorkContexts.WmsWorkContexts
{
    public static class WmsWorkContextRegisterExtensions
    {
        public static void AddWmsWorkContext(this IServiceCollection services)
        {
            services.AddCustomWorkContext<IWmsWorkContext, IWmsWorkContextSetter, WmsWorkContextFactory>();
        }
    }
}
