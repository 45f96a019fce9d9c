/*
 * Keeps one ConnectionMultiplexer per connection string and hands it out to callers. A lookup
 * first checks the cache without locking. On a miss it takes a single semaphore, re-checks the
 * cache and connects, so only one connection is opened at a time across all strings. Disposal
 * takes the same semaphore. The _disposed flag is checked again after the semaphore is acquired,
 * so a request that was waiting cannot connect after the manager has been disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Allevik.Framework;
using StackExchange.Redis;

namespace Allevik.FrameWorkCore.Redis;

public class RedisConnectionManager : IRedisConnectionManager, IDisposable
{
    #region fields

    readonly ConcurrentDictionary<string, ConnectionMultiplexer> ConnectionCache = new ConcurrentDictionary<string, ConnectionMultiplexer>();

    #endregion

    #region .ctor
    private volatile bool _disposed;
    private readonly ILogger<RedisConnectionManager> _logger;
    private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);
    public RedisConnectionManager(
        ILogger<RedisConnectionManager> logger
        )
    {
        _logger = logger;
    }
    #endregion

    #region methods

    public ConnectionMultiplexer GetConnection(string connectionString)
    {
        // Blocks the calling thread until the async connect finishes.
        return GetConnectionAsync(connectionString).GetAwaiter().GetResult();
    }

    public async Task<ConnectionMultiplexer> GetConnectionAsync(string connectionString)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RedisConnectionManager));

        if (ConnectionCache.TryGetValue(connectionString, out var cachedConn))
            return cachedConn;

        await _connectionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(RedisConnectionManager));

            if (!ConnectionCache.TryGetValue(connectionString, out var conn))
            {
                var options = ConfigurationOptions.Parse(connectionString);
                // When a connection drops, the multiplexer reconnects with exponential backoff
                // starting at 500 ms.
                options.ReconnectRetryPolicy = new ExponentialRetry(500);
                conn = await ConnectionMultiplexer.ConnectAsync(options).ConfigureAwait(false);
                ConnectionCache[connectionString] = conn;
            }

            return conn;
        }
        finally
        {
            _connectionLock.Release();
        }
    }
    public void Dispose(string connectionString, ConnectionMultiplexer conn)
    {
        _connectionLock.Wait();
        try
        {
            // The cache entry is removed only if it still holds this exact instance, so a newer
            // connection stored under the same string is kept. The passed connection is disposed
            // either way.
            if (ConnectionCache.TryGetValue(connectionString, out var cur) && ReferenceEquals(cur, conn))
                ConnectionCache.TryRemove(connectionString, out _);

            DisposeConnection(conn);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public void Dispose()
    {
        _connectionLock.Wait();
        try
        {
            // A second call returns here, so repeated Dispose calls do nothing.
            if (_disposed)
                return;

            _disposed = true;

            foreach (var conn in ConnectionCache.Values)
                DisposeConnection(conn);

            ConnectionCache.Clear();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private void DisposeConnection(ConnectionMultiplexer conn)
    {
        try
        {
            conn?.Dispose();
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, so one failing connection does not stop
            // Dispose from closing the rest.
            _logger.LogError(ex, "RedisConnectionManager.Dispose.Error");
        }
    }

    #endregion
}
