/*
 * Builds WMS work contexts on top of the core factory. A child context gets the parent's warehouse
 * info and, when the inherit flags allow, a copy of the parent's tenant.
 */
using Microsoft.AspNetCore.Http;
using Allevik.Framework.TenantWorkContexts;
using Allevik.Framework.WorkContexts.InternalExtensions;

namespace Allevik.Framework.WorkContexts.WmsWorkContexts
{
    public class WmsWorkContextFactory : DefaultWorkContextCoreFactory<WmsWorkContext>
    {
        protected override WmsWorkContext CreateWorkContext(IServiceProvider serviceProvider, string? contextName = null,
            WmsWorkContext? parentWorkContext = null, uint inheritFlags = uint.MaxValue, PropertiesAssignMode assignMode = PropertiesAssignMode.MemberWise)
        {
            // The base factory creates the instance; the parent-specific copying below runs
            // afterwards so it overrides what the base set.
            var workContext = base.CreateWorkContext(serviceProvider, contextName, parentWorkContext, inheritFlags, assignMode);
            if (parentWorkContext != null)
            {
                // The warehouse object is shared by reference whatever the flags are, so a WhId
                // change through the child also shows in the parent.
                workContext.WarehouseInfo = parentWorkContext.WarehouseInfo;
                // The default inheritFlags of uint.MaxValue has every bit set, so the tenant is
                // inherited unless a caller clears the TenantInfo bit.
                InheritParentProperties(parentWorkContext, (PropertiesInheritFlag)inheritFlags, workContext, assignMode);
            }

            return workContext;
        }

        private void InheritParentProperties(WmsWorkContext? sourceWorkContext, PropertiesInheritFlag inheritFlags,
            WmsWorkContext targetWorkContext, PropertiesAssignMode assignMode)
        {
            if (sourceWorkContext == null)
            {
                return;
            }

            // 继承WorkContextTenant
            if ((inheritFlags & PropertiesInheritFlag.TenantInfo) == PropertiesInheritFlag.TenantInfo)
            {
                // The tenant is cloned according to assignMode, not shared.
                targetWorkContext.Tenant = sourceWorkContext.Tenant.CloneByAssignMode(assignMode);
            }
        }
    }
}
