/*
 * GetAssemblies narrows the app domain's non-dynamic assemblies, optionally to the framework and
 * those that reference it. FindClassesOfType then filters their loadable types to classes
 * assignable to T. GetLoadableTypes is also used by dependency auto-discovery.
 */
using System.Reflection;

namespace Allevik.Framework.Infrastructure.TypeFinders;

/// <summary>
/// Looks for types in the framework's own assembly and in every loaded assembly that references it.
/// </summary>
public class DefaultTypeFinder : ITypeFinder
{
    private static readonly Assembly FrameworkAssembly = typeof(DefaultTypeFinder).Assembly;

    public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true)
    {
        // Only assemblies already loaded at the time of the call are scanned. ToList runs the scan
        // once, instead of again on each enumeration.
        return GetAssemblies(true)
            .SelectMany(GetLoadableTypes)
            .Where(type => type.IsClass && typeof(T).IsAssignableFrom(type)
                && (!onlyConcreteClasses || (!type.IsAbstract && !type.IsGenericTypeDefinition)))
            .ToList();
    }

    public IList<Assembly> GetAssemblies(bool onlyApplicationAssemblies)
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic);
        if (onlyApplicationAssemblies)
        {
            var frameworkName = FrameworkAssembly.GetName().Name;
            // Only direct references count, so an assembly that reaches the framework only through
            // another library is left out.
            assemblies = assemblies.Where(x => x == FrameworkAssembly
                || x.GetReferencedAssemblies().Any(r => r.Name == frameworkName));
        }

        return assemblies.ToList();
    }

    internal static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the array holds nulls in their places; the types that
            // did load are kept.
            return ex.Types.Where(x => x != null);
        }
    }
}
