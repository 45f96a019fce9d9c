using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Allevik.Framework.WorkContexts;

public static class WorkContextServiceExtensions
{
    private sealed class WorkContextNode
    {
        public IWorkContextCore WorkContext { get; init; }

        public WorkContextNode Parent { get; init; }
    }

    // Follows the async flow: a context attached in a request is current for everything awaited
    // from there, whatever provider asks.
    private static readonly AsyncLocal<WorkContextNode> Current = new();

    /// <summary>
    /// Registers the context type the app's requests get. The first registration wins, so an app's
    /// call in ConfigureHostService keeps the framework default out.
    /// </summary>
    public static IServiceCollection AddCustomWorkContext<TWorkContext, TSetter, TFactory>(this IServiceCollection services)
        where TWorkContext : class, IWorkContextCore
        where TSetter : class, IWorkContextCoreSetter
        where TFactory : class, IWorkContextCoreFactory
    {
        services.TryAddSingleton<IWorkContextCoreFactory, TFactory>();
        services.TryAddTransient(sp => sp.GetCurrentWorkContext<TWorkContext>());
        services.TryAddTransient(sp => sp.GetCurrentWorkContext() as TSetter);
        return services;
    }

    /// <summary>
    /// Creates a context for the given scope's provider and makes it current; the context current
    /// before becomes its parent.
    /// </summary>
    public static IWorkContextCore AttachWorkContextForCurrentScope(this IServiceProvider serviceProvider, string contextName)
    {
        var parent = Current.Value;
        var workContext = serviceProvider.GetRequiredService<IWorkContextCoreFactory>()
            .CreateWorkContext(serviceProvider, contextName, parent?.WorkContext);
        Current.Value = new WorkContextNode { WorkContext = workContext, Parent = parent };
        WorkContextTraceTable.Instance.Add(workContext);
        return workContext;
    }

    /// <summary>
    /// Ends the current context; its parent, if any, is current again.
    /// </summary>
    public static void DisposeCurrentWorkContext(this IServiceProvider serviceProvider)
    {
        var current = Current.Value;
        if (current != null)
        {
            WorkContextTraceTable.Instance.Remove(current.WorkContext);
            Current.Value = current.Parent;
        }
    }

    public static IWorkContextCore GetCurrentWorkContext(this IServiceProvider serviceProvider)
        => Current.Value?.WorkContext;

    public static T GetCurrentWorkContext<T>(this IServiceProvider serviceProvider) where T : IWorkContextCore
        => Current.Value?.WorkContext is T workContext ? workContext : default;
}
