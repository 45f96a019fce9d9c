using System.Globalization;
using System.Security.Principal;

namespace Allevik.Framework;

/// <summary>
/// The context of one unit of work (normally one request), current along its async flow.
/// </summary>
public interface IWorkContextCore
{
    string ContextId { get; }

    /// <summary>
    /// The authenticated user of the request, in a form that serialises.
    /// </summary>
    IIdentity Identity { get; }

    IDictionary<object, object> Items { get; }

    /// <summary>
    /// The scope's provider the context was attached with.
    /// </summary>
    IServiceProvider ServiceProvider { get; }

    CultureInfo WorkContextCultureInfo { get; }

    TimeZoneInfo WorkContextTimeZoneInfo { get; }
}

public interface IWorkContextCoreSetter
{
    IIdentity Identity { get; set; }

    CultureInfo WorkContextCultureInfo { get; set; }

    TimeZoneInfo WorkContextTimeZoneInfo { get; set; }
}

/// <summary>
/// Context of a tenant manager's request; see AddTenantWorkContext.
/// </summary>
public interface ITenantManagerWorkContext : IWorkContextCore
{
}

public interface ITenantManagerWorkContextSetter : IWorkContextCoreSetter
{
}
