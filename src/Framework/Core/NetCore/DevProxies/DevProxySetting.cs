namespace Allevik.Framework.Core.NetCore.DevProxies;

/// <summary>
/// Bound from the configuration section "DevProxySetting": rules tried in DevEnvironmentProxyMiddleware,
/// and the fallback for a path that matches none.
/// </summary>
public class DevProxySetting
{
    public List<DevProxyForwardConfig> ForwardConfigs { get; set; } = new();

    public DevProxyFallbackConfig Fallback { get; set; }
}

public class DevProxyFallbackConfig
{
    public ForwardType Type { get; set; }

    /// <summary>
    /// Base address requests are forwarded to, e.g. http://127.0.0.1:5000.
    /// </summary>
    public string ForwardHost { get; set; }
}

public class DevProxyForwardConfig : DevProxyFallbackConfig
{
    /// <summary>
    /// Regular expression matched, ignoring case, against path base plus path.
    /// </summary>
    public string Pattern { get; set; }
}

public static class DevProxyServiceCollectionExtensions
{
    public static IServiceCollection AddDevProxy(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(ReadDevProxySetting(configuration));
        // Redirects and cookies pass through to the caller as the remote host sent them.
        services.AddHttpClient("dev_env_forward_host")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        return services;
    }

    internal static DevProxySetting ReadDevProxySetting(IConfiguration configuration)
    {
        var setting = configuration.GetSection("DevProxySetting").Get<DevProxySetting>() ?? new DevProxySetting();
        setting.ForwardConfigs ??= new List<DevProxyForwardConfig>();
        return setting;
    }
}
