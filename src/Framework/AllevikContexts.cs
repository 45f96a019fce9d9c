/*
 * Keeps one process-wide IAllevikContext in a static property, which stays null until
 * CreateAllevikContext is first called.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;

namespace Allevik.Framework;

/// <summary>
/// Holds the process-wide framework context created while the host is built.
/// </summary>
public static class AllevikContexts
{
    public static IAllevikContext Context { get; private set; }

    public static void CreateAllevikContext(IAllevikContext context)
    {
        // Each later call replaces the stored context rather than failing.
        Context = context;
    }
}

public interface IAllevikContext
{
    IServiceProvider RootServiceProvider { get; }

    IServiceProvider ScopedServiceProvider { get; }

    IServiceProvider GetRequiredScopedServiceProvider();

    IMapper Mapper { get; }

    ILogger BootstrapLogger { get; }

    IWorkContextCore CurrentWorkContext { get; }

    /// <summary>
    /// The generic accessor returns the current work context typed as the application's own
    /// work-context interface.
    /// </summary>
    TWorkContxt GetCurrentWorkContxt<TWorkContxt>() where TWorkContxt : IWorkContextCore;
}
