/*
 * Supplies the tenant-manager context factory by closing the generic DefaultWorkContextCoreFactory
 * over TenantManagerWorkContext; it declares only an empty constructor.
 */
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Allevik.Framework.WorkContexts.TenantManagerWorkContext
{
    public class TenantManagerWorkContextFactory : DefaultWorkContextCoreFactory<TenantManagerWorkContext>
    {
        public TenantManagerWorkContextFactory()
        {
        }
    }
}
