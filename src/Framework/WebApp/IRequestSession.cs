/*
 * Read-only request details: LogTransId, client IP, path, user agent, HTTPS flag, scheme and host.
 */
namespace Allevik.Framework.WebApp;

public interface IRequestSession
{
    string LogTransId { get; }

    string ClientIp { get; }

    string RequestPath { get; }

    string UserAgent { get; }

    bool IsHttps { get; }

    string Scheme { get; }

    string Host { get; }

    string HostWithScheme { get; }
}
