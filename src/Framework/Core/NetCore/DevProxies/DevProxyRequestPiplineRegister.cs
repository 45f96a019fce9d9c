using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework.Core.NetCore.DevProxies;

/// <summary>
/// In Development, with a DevProxySetting rule or fallback, requests go through
/// DevEnvironmentProxyMiddleware at the start of the pipeline.
/// </summary>
public class DevProxyRequestPiplineRegister : IAllevikRequestPiplineRegister
{
    public AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        var setting = DevProxyServiceCollectionExtensions.ReadDevProxySetting(configuration);
        if (hostEnvironment.IsDevelopment() && (setting.ForwardConfigs.Any() || setting.Fallback != null))
        {
            piplineActions.Register(nameof(DevEnvironmentProxyMiddleware), RequestPiplineStage.BeginOfPipline,
                app => app.UseMiddleware<DevEnvironmentProxyMiddleware>());
        }

        return piplineActions;
    }
}
