using System.Reflection;
using Allevik.Framework.Infrastructure.TypeFinders;

namespace Allevik.Framework.DependencyManagements;

/// <summary>
/// Marks a class to be registered as a singleton for its interfaces.
/// </summary>
public interface ISingletonDependency { }

/// <summary>
/// Marks a class to be registered as scoped for its interfaces.
/// </summary>
public interface IScopedDependency { }

/// <summary>
/// Marks a class to be registered as transient for its interfaces.
/// </summary>
public interface ITransientDependency { }

public static class AutoDiscoverDependencyExtensions
{
    private static readonly Dictionary<Type, ServiceLifetime> Lifetimes = new()
    {
        { typeof(ISingletonDependency), ServiceLifetime.Singleton },
        { typeof(IScopedDependency), ServiceLifetime.Scoped },
        { typeof(ITransientDependency), ServiceLifetime.Transient }
    };

    /// <summary>
    /// Registers every concrete class of the assemblies that implements a marker interface, for each
    /// of its other interfaces, with the marker's lifetime.
    /// </summary>
    public static IServiceCollection AutoDiscoverDependencyService(this IServiceCollection services, IEnumerable<Assembly> assemblies)
    {
        var types = assemblies.SelectMany(DefaultTypeFinder.GetLoadableTypes)
            .Where(x => x.IsClass && !x.IsAbstract && !x.IsGenericTypeDefinition);
        foreach (var type in types)
        {
            var marker = Lifetimes.Keys.FirstOrDefault(x => x.IsAssignableFrom(type));
            if (marker == null)
            {
                continue;
            }

            foreach (var serviceType in type.GetInterfaces().Where(x => !Lifetimes.ContainsKey(x)))
            {
                services.Add(new ServiceDescriptor(serviceType, type, Lifetimes[marker]));
            }
        }

        return services;
    }
}
