namespace Allevik.Framework.WorkContexts;

/// <summary>
/// How a child context takes a property from its parent.
/// </summary>
public enum PropertiesAssignMode
{
    /// <summary>
    /// The child shares the parent's object.
    /// </summary>
    Reference,

    /// <summary>
    /// The child gets a shallow copy of the parent's object.
    /// </summary>
    MemberWise
}

/// <summary>
/// Which properties a child context inherits from its parent.
/// </summary>
[Flags]
public enum PropertiesInheritFlag : uint
{
    None = 0,
    Identity = 1,
    Items = 2,
    CultureInfo = 4,
    TimeZoneInfo = 8,
    TenantInfo = 16
}

/// <summary>
/// Creates the work context that AttachWorkContextForCurrentScope makes current.
/// </summary>
public interface IWorkContextCoreFactory
{
    IWorkContextCore CreateWorkContext(IServiceProvider serviceProvider, string contextName, IWorkContextCore parentWorkContext);
}

public class DefaultWorkContextCoreFactory<T> : IWorkContextCoreFactory
    where T : DefaultWorkContextCore, new()
{
    IWorkContextCore IWorkContextCoreFactory.CreateWorkContext(IServiceProvider serviceProvider, string contextName, IWorkContextCore parentWorkContext)
    {
        // A parent of another context type passes nothing on.
        return CreateWorkContext(serviceProvider, contextName, parentWorkContext as T);
    }

    protected virtual T CreateWorkContext(IServiceProvider serviceProvider, string contextName = null,
        T parentWorkContext = null, uint inheritFlags = uint.MaxValue, PropertiesAssignMode assignMode = PropertiesAssignMode.Reference)
    {
        var workContext = new T { ServiceProvider = serviceProvider };
        if (contextName != null)
        {
            workContext.ContextId = contextName;
        }

        if (parentWorkContext != null)
        {
            var flags = (PropertiesInheritFlag)inheritFlags;
            if (flags.HasFlag(PropertiesInheritFlag.Identity))
                workContext.Identity = parentWorkContext.Identity;
            if (flags.HasFlag(PropertiesInheritFlag.Items))
                workContext.Items = assignMode == PropertiesAssignMode.Reference ? parentWorkContext.Items : new Dictionary<object, object>(parentWorkContext.Items);
            if (flags.HasFlag(PropertiesInheritFlag.CultureInfo))
                workContext.WorkContextCultureInfo = parentWorkContext.WorkContextCultureInfo;
            if (flags.HasFlag(PropertiesInheritFlag.TimeZoneInfo))
                workContext.WorkContextTimeZoneInfo = parentWorkContext.WorkContextTimeZoneInfo;
        }

        return workContext;
    }
}
