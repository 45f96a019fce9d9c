/*
 * Creates DefaultWorkContext instances through the core factory. When a parent is given, it then
 * copies the parent's tenant according to the inherit flags and the assign mode.
 */
namespace Allevik.Framework.TenantWorkContexts;

using System;
using Allevik.Framework.WorkContexts;
using Allevik.Framework.WorkContexts.InternalExtensions;
using Allevik.Framework.WorkContexts.TenantWorkContexts;

public class DefaultWorkContextFactory : DefaultWorkContextCoreFactory<DefaultWorkContext>
{
    /// <summary>
    /// The default inheritFlags of uint.MaxValue sets every bit, so TenantInfo is inherited unless
    /// the caller clears that flag.
    /// </summary>
    protected override DefaultWorkContext CreateWorkContext(
        IServiceProvider serviceProvider,
        string contextName = null,
        DefaultWorkContext parentWorkContext = null,
        uint inheritFlags = uint.MaxValue,
        PropertiesAssignMode assignMode = PropertiesAssignMode.Reference)
    {
        DefaultWorkContext workContext = base.CreateWorkContext(serviceProvider, contextName, parentWorkContext, inheritFlags, assignMode);
        this.InheritParentProperties(parentWorkContext, (PropertiesInheritFlag)inheritFlags, workContext, assignMode);
        return workContext;
    }

    private void InheritParentProperties(DefaultWorkContext sourceWorkContext, PropertiesInheritFlag inheritFlags, DefaultWorkContext targetWorkContext, PropertiesAssignMode assignMode)
    {
        // A context with no parent keeps whatever tenant the base factory gave it.
        if (sourceWorkContext == null)
            return;
        // Only the TenantInfo bit is checked here. Any other bits in the flags have no effect in
        // this method.
        if ((inheritFlags & PropertiesInheritFlag.TenantInfo) == PropertiesInheritFlag.TenantInfo)
            targetWorkContext.Tenant = sourceWorkContext.Tenant.CloneByAssignMode<ITenantInfo>(assignMode);
    }
}
