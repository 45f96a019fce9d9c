using Allevik.Framework;
using Allevik.FrameWorkCore.Middleware;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace AllevikApp;

/// <summary>
/// An app's pipeline register, outside the framework's namespace: records whether the framework's
/// handlers were all registered before it ran.
/// </summary>
public class AppRequestPiplineRegister : IAllevikRequestPiplineRegister
{
    public static bool FoundFrameworkHandlers { get; private set; }

    public AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        FoundFrameworkHandlers = piplineActions.ContainsKey(nameof(LogTransactionIdMiddleware))
                                 && piplineActions.ContainsKey(nameof(QueryStringXssAttackInspectMiddleware));
        return piplineActions;
    }
}
