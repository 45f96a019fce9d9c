/*
 * ASP.NET Core middleware that decides, for each request, whether to send it to a remote host or
 * let the local pipeline handle it. Invoke joins PathBase and Path and picks the one ForwardConfig
 * whose regex Pattern matches, ignoring case. It then either proxies the request through
 * SpaProxy.PerformProxyRequest with a named HttpClient or calls the next delegate. When no pattern
 * matches, the optional Fallback setting makes that choice instead, and each branch logs its
 * decision at debug level.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Allevik.Framework.Core.NetCore.DevProxies;

class DevEnvironmentProxyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly DevProxySetting _devProxySetting;
    private readonly ILogger<DevEnvironmentProxyMiddleware>? _logger;

    /// <summary>
    /// Handed to every proxied request as its cancellation token; it is signalled when the host
    /// begins a graceful shutdown.
    /// </summary>
    private readonly CancellationToken _applicationStoppingToken;

    public DevEnvironmentProxyMiddleware(
        RequestDelegate next,
        IHostApplicationLifetime applicationLifetime,
        IHttpClientFactory httpClientFactory,
        IHostEnvironment hostEnvironment,
        DevProxySetting devProxySetting,
        ILogger<DevEnvironmentProxyMiddleware>? logger)
    {
        this._next = next;
        this._httpClientFactory = httpClientFactory;
        this._hostEnvironment = hostEnvironment;
        this._devProxySetting = devProxySetting;
        this._logger = logger;
        this._applicationStoppingToken = applicationLifetime.ApplicationStopping;
    }

    public async Task Invoke(HttpContext context)
    {
        var forwardConfigs = _devProxySetting.ForwardConfigs;
        PathString requestPath = context.Request.PathBase + context.Request.Path;
        // SingleOrDefault throws InvalidOperationException when two patterns match, so patterns
        // must not overlap; e.g. ^/api and ^/api/v2 both match /api/v2/x.
        var forwardConfig = forwardConfigs.SingleOrDefault(x => Regex.IsMatch(requestPath, x.Pattern, RegexOptions.IgnoreCase));
        if (forwardConfig != null)
        {
            // If ForwardToRemote returns false, a Forward config matches neither branch and drops
            // to the local handling at the end.
            if (forwardConfig.Type is ForwardType.Forward
                && await ForwardToRemote(context, forwardConfig.ForwardHost))
            {
                return;
            }
 
            if (forwardConfig.Type is ForwardType.Internal)
            {
                RequestLoger(context.Request, forwardConfig.Type);
                await _next(context);
                return;
            }
        }
        else if (_devProxySetting.Fallback != null)
        {
            // Any fallback that is not a successful Forward is logged under its own type and then
            // handled locally.
            if(_devProxySetting.Fallback.Type is ForwardType.Forward 
               && await ForwardToRemote(context, _devProxySetting.Fallback.ForwardHost))
            {
                return;
            }
            RequestLoger(context.Request, _devProxySetting.Fallback.Type);
            await _next(context);
            return;
        }
 
        RequestLoger(context.Request, ForwardType.Internal);
        await _next(context);
        return;
    }

    private void RequestLoger(HttpRequest request, ForwardType forwardType, string? host = null)
    {
        PathString requestPath = request.PathBase + request.Path;
        if (_logger != null)
        {
            // Only forwarded requests pass a host, so other entries show [null].
            _logger.LogDebug($"{requestPath} use {forwardType} process, host:{host ?? "[null]"}");
        }
    }

    private async Task<bool> ForwardToRemote(HttpContext context, string forwardToHost)
    {
        RequestLoger(context.Request, ForwardType.Forward, host:forwardToHost);
        var httpClient = CreateHttpClient();
        // ForwardHost must be an absolute URI string, or the Uri constructor throws
        // UriFormatException.
        var baseUri = new Uri(forwardToHost);
        // The base URI is already known, so Task.FromResult just wraps it in the task form the
        // proxy call takes.
        return await SpaProxy.PerformProxyRequest(context, httpClient, Task.FromResult(baseUri), _applicationStoppingToken, true);
    }

    protected HttpClient CreateHttpClient()
    {
        // Any configuration registered for this client name, such as handlers or timeouts, applies
        // to every forwarded call.
        return _httpClientFactory.CreateClient("dev_env_forward_host");
    }
}
