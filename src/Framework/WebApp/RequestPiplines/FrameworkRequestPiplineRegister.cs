using Allevik.Framework.WebApp.Middleware;
using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework.WebApp.RequestPiplines;

/// <summary>
/// Joins the framework's own handlers: request statistics first, so its error handling covers all
/// after it; the diagnostic routes; the /fwdev pages after the endpoints, so /fwdev/auth_info still
/// reaches its endpoint.
/// </summary>
public class FrameworkRequestPiplineRegister : IAllevikRequestPiplineRegister
{
    public AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        piplineActions.Register(nameof(RequestStatisticsMiddleware), RequestPiplineStage.BeginOfPipline,
            app => app.UseMiddleware<RequestStatisticsMiddleware>(), 0);
        // After LogTransactionIdMiddleware (64), so the diagnostic answers carry its headers too.
        piplineActions.Register(nameof(DiagnositicRequestExtensions.MapDiagnositicRequest), RequestPiplineStage.BeginOfPipline,
            app => app.MapDiagnositicRequest(), 100);
        piplineActions.Register(nameof(DiagnositicMiddleware), RequestPiplineStage.AfterEndpointConfig,
            app => app.UseMiddleware<DiagnositicMiddleware>());
        return piplineActions;
    }
}
