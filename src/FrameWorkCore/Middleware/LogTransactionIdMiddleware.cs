/*
 * Adds diagnostic headers to each response just before the response starts: a log transaction id
 * from the request's IRequestSession (when that service is registered), the machine name, the time
 * elapsed since this middleware began, and Origin-Agent-Cluster set to the structured-header false
 * value ?0. The stopwatch is kept in HttpContext.Items so the response-start callback can read it.
 * The callback adds a header only when no later code has already set it.
 */
using System.Diagnostics;
using Allevik.Framework.WebApp;

namespace Allevik.FrameWorkCore.Middleware;

public class LogTransactionIdMiddleware
{
    private readonly RequestDelegate _next;
    private const string _logTidKey = "log_tid";
    private const string _handlerNodeKey = "handler-node";
    private const string _processDurationKey = "process-duration";
    private const string _originAgentClusterHeader = "Origin-Agent-Cluster";

    public LogTransactionIdMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var processDurationStopwatch = Stopwatch.StartNew();
        context.Items[_processDurationKey] = processDurationStopwatch;
        // The static lambda gets the context through the state argument. The duration is read
        // here, when the response starts, so it does not include time spent writing the body.
        context.Response.OnStarting(static async state =>
        {
            var context = (HttpContext)state;
            if (!context.Response.Headers.ContainsKey(_logTidKey))
            {
                var svc = context.RequestServices.GetService<IRequestSession>();
                if (svc != null) context.Response.Headers.Add(_logTidKey, svc.LogTransId);
            }
            if (!context.Response.Headers.ContainsKey(_handlerNodeKey))
            {
                context.Response.Headers.Add(_handlerNodeKey, Environment.MachineName);
            }
            if (!context.Response.Headers.ContainsKey(_processDurationKey))
            {
                var duration = context.Items[_processDurationKey] as Stopwatch;
                context.Response.Headers.Add(_processDurationKey, duration == null ? "unknow" : $"{duration.ElapsedMilliseconds}ms");
            }
            if (!context.Response.Headers.ContainsKey(_originAgentClusterHeader))
            {
                context.Response.Headers.Add(_originAgentClusterHeader, "?0");
            }
            await Task.CompletedTask;
        }, context);
        await _next(context);
        processDurationStopwatch.Stop();
    }
}
