using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Allevik.Framework;

namespace Allevik.FrameWorkCore.Redis;

public class RedisServiceRegister : IAllevikCoreServiceRegister
{
    public int Order => int.MaxValue;

    /// <summary>
    /// TryAddSingleton leaves any existing registration of either interface in place. As
    /// singletons, one connection cache serves the whole app.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {

        services.TryAddSingleton<IRedisConfigManager, RedisConfigManager>();
        services.TryAddSingleton<IRedisConnectionManager, RedisConnectionManager>();
    }
}
