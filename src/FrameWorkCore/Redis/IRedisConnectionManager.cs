/*
 * Hands out StackExchange.Redis multiplexers per connection string, either blocking or async, and
 * disposes a multiplexer given with its connection string.
 */
using StackExchange.Redis;

namespace Allevik.FrameWorkCore.Redis;

public interface IRedisConnectionManager
{
    void Dispose(string connectionString, ConnectionMultiplexer conn);

    ConnectionMultiplexer GetConnection(string connectionString);

    Task<ConnectionMultiplexer> GetConnectionAsync(string connectionString);
}
