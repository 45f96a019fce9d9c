/*
 * Supplies a Redis node and a Redis connection string to callers.
 */
namespace Allevik.FrameWorkCore.Redis
{
    public interface IRedisConfigManager
    {
        RedisNode GetNode();

        string GetRedisConnectionString();
    }
}
