/*
 * Extends the core work context with a tenant and a user type. Each instance gets its own tenant
 * object at construction, so SetTenant copies fields into that object instead of swapping the
 * reference.
 */
using Allevik.Framework.TenantWorkContexts;
using Allevik.Framework.WorkContexts;
using Allevik.Framework.WorkContexts.TenantWorkContexts.WorkContextProperties;

namespace Allevik.Framework.WorkContexts.TenantWorkContexts;

public class DefaultWorkContext : DefaultWorkContextCore, IWorkContext, IWorkContextSetter
{
    public ITenantInfo Tenant { get; set; }

    public UserType UserType { get; set; }

    public DefaultWorkContext()
    {
        Tenant = new WorkContextTenantInfo();
    }

    public static DefaultWorkContext CreateDefault(IServiceProvider serviceProvider)
    {
        return new DefaultWorkContext
        {
            ServiceProvider = serviceProvider
        };
    }

    public void SetTenant(ITenantInfo tenantInfo)
    {
        // Later readers holding the same Tenant object see the new Ttid.
        Tenant.SetFrom(tenantInfo);
    }
}
