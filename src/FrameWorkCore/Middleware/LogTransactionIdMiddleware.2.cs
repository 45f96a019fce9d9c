using System.Diagnostics;
using Allevik.Framework.WebApp;

namespace Allevik.FrameWorkCore.Middleware;

public class LogTransactionIdMiddleware
{
    private readonly RequestDelegate _next;
    private const string _logTidKey = "log_tid";
    private const string _handlerNodeKey = "handler-node";
    private const string _processDurationKey = "process-duration";
    private const string _corsHeader = "Origin-Agent-Cluster";

    public LogTransactionIdMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The stopwatch goes into Items so the OnStarting callback can read it. The header
        // therefore shows the time until headers are sent, not the full request time.
        Stopwatch processDurationStopwatch = Stopwatch.StartNew();
        context.Items[_processDurationKey] = processDurationStopwatch;
        // This runs just before headers go out. Each header is added only if nothing later in the
        // pipeline has already set it.
        context.Response.OnStarting(async state =>
        {
            HttpContext httpContext = (HttpContext)state;
            if (!httpContext.Response.Headers.ContainsKey(_logTidKey))
            {
                // GetService returns null when no IRequestSession is registered, and then no
                // log_tid header is written.
                IRequestSession? requestSession = httpContext.RequestServices.GetService<IRequestSession>();
                if (requestSession != null)
                {
                    httpContext.Response.Headers.Add(_logTidKey, requestSession.LogTransId);
                }
            }

            if (!httpContext.Response.Headers.ContainsKey(_handlerNodeKey))
            {
                httpContext.Response.Headers.Add(_handlerNodeKey, System.Environment.MachineName);
            }

            if (!httpContext.Response.Headers.ContainsKey(_processDurationKey))
            {
                Stopwatch? sw = httpContext.Items[_processDurationKey] as Stopwatch;
                // When no stopwatch is found, the header holds the literal text "unknow".
                httpContext.Response.Headers.Add(_processDurationKey, sw == null ? "unknow" : $"{sw.ElapsedMilliseconds}ms");
            }

            if (!httpContext.Response.Headers.ContainsKey(_corsHeader))
            {
                httpContext.Response.Headers.Add(_corsHeader, "?0");
            }

            await Task.CompletedTask;
        }, context);

        await _next(context);

        // Headers are already sent by now, so stopping here does not change the reported duration.
        processDurationStopwatch.Stop();
    }
}
