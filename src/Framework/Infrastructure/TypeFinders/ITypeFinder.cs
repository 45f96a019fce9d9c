using System.Reflection;

namespace Allevik.Framework.Infrastructure.TypeFinders;

public interface ITypeFinder
{
    IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);

    /// <summary>
    /// true: the framework's assembly and the loaded assemblies that reference it (the app's);
    /// false: every assembly loaded in the process.
    /// </summary>
    IList<Assembly> GetAssemblies(bool onlyApplicationAssemblies);
}
