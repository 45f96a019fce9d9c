using System.Collections.Concurrent;

namespace Allevik.FrameWorkCore.Redis;

public interface IRedisConnectionManager
{
    ConnectionMultiplexer GetConnection(string connectionString);

    void Dispose(string connectionString, ConnectionMultiplexer? conn);
}

public class RedisConnectionManager : IRedisConnectionManager
{
    private readonly ILogger<RedisConnectionManager> _logger;
    readonly object _lockObj = new object();
    private readonly ConcurrentDictionary<string, ConnectionMultiplexer> ConnectionCache = new();

    public RedisConnectionManager(ILogger<RedisConnectionManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// There is one multiplexer per connection string, rebuilt when it is missing or disconnected.
    /// Connect blocks inside the lock, so concurrent callers wait instead of each opening a
    /// connection.
    /// </summary>
    public ConnectionMultiplexer GetConnection(string connectionString)
    {
        lock (_lockObj)
        {
            if (!ConnectionCache.TryGetValue(connectionString, out ConnectionMultiplexer? conn) || conn == null || !conn.IsConnected)
            {
                ConfigurationOptions configurationOptions = ConfigurationOptions.Parse(connectionString);
                // Reconnects after a drop back off exponentially from a 500 ms base.
                configurationOptions.ReconnectRetryPolicy = new ExponentialRetry(500);
                conn = ConnectionMultiplexer.Connect(configurationOptions);
                ConnectionCache[connectionString] = conn;
            }
            return conn;
        }
    }

    /// <summary>
    /// Dispose errors are logged and swallowed. The entry is always removed, so the next
    /// GetConnection reconnects.
    /// </summary>
    public void Dispose(string connectionString, ConnectionMultiplexer? conn)
    {
        lock (_lockObj)
        {
            try
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RedisConnectionManager.Dispose.Error");
            }
            ConnectionCache.TryRemove(connectionString, out _);
        }
    }
}
