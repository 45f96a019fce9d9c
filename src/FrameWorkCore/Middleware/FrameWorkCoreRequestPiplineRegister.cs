using Allevik.Framework;

namespace Allevik.FrameWorkCore.Middleware;

/// <summary>
/// Joins the response headers at the start of the pipeline and the query-string XSS inspection
/// before routing, so a refused request reaches no endpoint.
/// </summary>
public class FrameWorkCoreRequestPiplineRegister : IAllevikRequestPiplineRegister
{
    public AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        piplineActions.Register(nameof(LogTransactionIdMiddleware), RequestPiplineStage.BeginOfPipline,
            app => app.UseMiddleware<LogTransactionIdMiddleware>(), 64);
        piplineActions.Register(nameof(QueryStringXssAttackInspectMiddleware), RequestPiplineStage.BeforeRouting,
            app => app.UseMiddleware<QueryStringXssAttackInspectMiddleware>());
        return piplineActions;
    }
}
