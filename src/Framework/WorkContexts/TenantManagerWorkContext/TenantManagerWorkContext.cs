/*
 * Defines the tenant-manager work context, taking all of its behaviour from DefaultWorkContextCore
 * and adding only an empty constructor.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Allevik.Framework.WorkContexts.TenantManagerWorkContext
{
    public class TenantManagerWorkContext : DefaultWorkContextCore, ITenantManagerWorkContext, ITenantManagerWorkContextSetter
    {
        public TenantManagerWorkContext()
        {
        }
    }
}
