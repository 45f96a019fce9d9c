/*
 * A work context that carries an id, an identity, an item bag, a culture, a time zone and the
 * service provider it was created for. WorkContextIdentity copies a ClaimsPrincipal's identity and
 * claims into plain settable properties. Until something sets Identity, each read falls back to
 * the current HTTP request's user, found through the IHttpContextAccessor in ServiceProvider.
 */
using System.Globalization;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace Allevik.Framework.WorkContexts;

public class DefaultWorkContextCore : IWorkContextCore, IWorkContextCoreSetter
{
    private IIdentity _identity;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; a factory given a context name replaces
    /// it.
    /// </summary>
    public string ContextId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Unless set, the user of the current request, read when asked for.
    /// </summary>
    public IIdentity Identity
    {
        // With nothing set, each read builds a fresh copy of the request user, so two reads give
        // different objects. It is null when ServiceProvider, the accessor, HttpContext or the
        // user is missing. Setting null brings the fallback back.
        get => _identity ?? WorkContextIdentity.From(ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.User);
        set => _identity = value;
    }

    public IDictionary<object, object> Items { get; set; } = new Dictionary<object, object>();

    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Both defaults are taken when the object is constructed, from the creating thread's culture
    /// and the machine's zone.
    /// </summary>
    public CultureInfo WorkContextCultureInfo { get; set; } = CultureInfo.CurrentCulture;

    public TimeZoneInfo WorkContextTimeZoneInfo { get; set; } = TimeZoneInfo.Local;
}

/// <summary>
/// A copy of a user's identity and claims; a ClaimsIdentity itself does not serialise (Claim.Subject
/// points back to it).
/// </summary>
public class WorkContextIdentity : IIdentity
{
    public string AuthenticationType { get; set; }

    public bool IsAuthenticated { get; set; }

    public string Name { get; set; }

    public List<KeyValuePair<string, string>> Claims { get; set; } = new();

    public static WorkContextIdentity From(ClaimsPrincipal principal)
    {
        var identity = principal?.Identity;
        if (identity == null)
        {
            return null;
        }

        // Claims come from principal.Claims, which covers every identity of the principal, while
        // the other three values come from its primary Identity only.
        return new WorkContextIdentity
        {
            AuthenticationType = identity.AuthenticationType,
            IsAuthenticated = identity.IsAuthenticated,
            Name = identity.Name,
            Claims = principal.Claims.Select(x => new KeyValuePair<string, string>(x.Type, x.Value)).ToList()
        };
    }
}
