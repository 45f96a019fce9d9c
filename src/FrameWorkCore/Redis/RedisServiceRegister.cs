/*
 * Registers the config manager and the connection manager as singletons, so the cached node and
 * connection cache are shared across the app. TryAddSingleton keeps any registration already
 * present for either interface.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Allevik.Framework;

namespace Allevik.FrameWorkCore.Redis;

public class RedisServiceRegister : IAllevikCoreServiceRegister
{
    /// <summary>
    /// 模块加载顺序
    /// </summary>
    public int Order { get; } = int.MaxValue;
    public void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment)
    {
        services.TryAddSingleton<IRedisConfigManager, RedisConfigManager>();
        services.TryAddSingleton<IRedisConnectionManager, RedisConnectionManager>();
    }
}
