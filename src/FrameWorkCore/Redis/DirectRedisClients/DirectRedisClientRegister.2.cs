using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Allevik.Framework;
using Allevik.Framework.Redis;
using Allevik.Framework.Redis.DirectRedisClients;

namespace Allevik.FrameWorkCore.Redis.DirectRedisClients;

public class DirectRedisClientRegister : IAllevikCoreServiceRegister
{
    public int Order => int.MaxValue;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        // TryAddSingleton keeps any IRedisClient registered earlier, so DirectRedisClient is only
        // the default.
        services.TryAddSingleton<IRedisClient, DirectRedisClient>();
    }
}
