using Allevik.Framework.WebApp.Middleware;
using Allevik.FrameWorkCore.Middleware;
using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework.WebApp.RequestPiplines;

/// <summary>
/// Joins the framework's own handlers: request statistics first, so its error handling covers all
/// after it; the response headers; the diagnostic routes; the query-string XSS inspection before
/// routing, so a refused request reaches no endpoint; the /fwdev pages after the endpoints, so
/// /fwdev/auth_info still reaches its endpoint.
/// </summary>
public class FrameworkRequestPiplineRegister : IAllevikRequestPiplineRegister
{
    public AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        piplineActions.Register(nameof(RequestStatisticsMiddleware), RequestPiplineStage.BeginOfPipline,
            app => app.UseMiddleware<RequestStatisticsMiddleware>(), 0);
        piplineActions.Register(nameof(LogTransactionIdMiddleware), RequestPiplineStage.BeginOfPipline,
            app => app.UseMiddleware<LogTransactionIdMiddleware>(), 64);
        // After LogTransactionIdMiddleware (64), so the diagnostic answers carry its headers too.
        piplineActions.Register(nameof(DiagnositicRequestExtensions.MapDiagnositicRequest), RequestPiplineStage.BeginOfPipline,
            app => app.MapDiagnositicRequest(), 100);
        piplineActions.Register(nameof(QueryStringXssAttackInspectMiddleware), RequestPiplineStage.BeforeRouting,
            app => app.UseMiddleware<QueryStringXssAttackInspectMiddleware>());
        piplineActions.Register(nameof(DiagnositicMiddleware), RequestPiplineStage.AfterEndpointConfig,
            app => app.UseMiddleware<DiagnositicMiddleware>());
        return piplineActions;
    }
}
