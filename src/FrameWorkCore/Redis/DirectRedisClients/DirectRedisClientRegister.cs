/*
 * Registers DirectRedisClient as the singleton IRedisClient. TryAddSingleton leaves any
 * IRedisClient that is already registered in place, so an earlier registration wins. Order is set
 * to the largest int value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Allevik.Framework;
using Allevik.Framework.Redis;
using Allevik.Framework.Redis.DirectRedisClients;

namespace Allevik.FrameWorkCore.Redis.DirectRedisClients;

public class DirectRedisClientRegister : IAllevikCoreServiceRegister
{
    /// <summary>
    /// 模块加载顺序
    /// </summary>
    public int Order { get; } = int.MaxValue;
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        //接口实现
        services.TryAddSingleton<IRedisClient, DirectRedisClient>();
    }
}
