/*
 * Runs caller-supplied commands against the Redis database for one named connection string. It
 * fetches the shared IRedisConnectionManager from the root service provider on every call. Set and
 * Get run synchronously through doRedisFunc, which retries connection errors and turns any failure
 * into a logged default value. GetAsync has no retry; it logs the exception and rethrows it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Allevik.Framework;
using StackExchange.Redis;

namespace Allevik.FrameWorkCore.Redis
{
    public class RedisNode
    {
        public RedisNode(string nodeName, string redisConnectionString)
        {
            this.NodeName = nodeName;
            RedisConnectionString = redisConnectionString;
        }
        public string NodeName { get; private set; }
        /// <summary>
        /// Redis连接字符串
        /// 可以添加大量参数来控制行为:
        ///     https://github.com/StackExchange/StackExchange.Redis/blob/master/StackExchange.Redis/StackExchange/Redis/ConfigurationOptions.cs
        /// </summary>
        public string RedisConnectionString { get; private set; }


        public bool Set(Func<IDatabase, bool> fn)
        {
            return doRedisFunc(fn);
        }
        public T Get<T>(Func<IDatabase, T> fn)
        {
            return doRedisFunc(fn);
        }
        public async Task<T?> GetAsync<T>(Func<IDatabase, Task<T?>> fn)
        {
            var connMgr = AllevikContexts.Context.RootServiceProvider.GetRequiredService<IRedisConnectionManager>();
            try
            {
                var conn = await connMgr.GetConnectionAsync(RedisConnectionString).ConfigureAwait(false);
                return await fn(conn.GetDatabase()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = AllevikContexts.Context.RootServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<RedisNode>();
                logger.LogError(ex, "RedisNode.GetAsync failed, node: {NodeName}", NodeName);
                throw;
            }
        }

        /// <summary>
        /// 异常回调
        /// </summary>
        /// <param name="fn"></param>
        private T? doRedisFunc<T>(Func<IDatabase, T?> fn)
        {
            IDatabase? db = null;
            ConnectionMultiplexer? conn = null;
            var connMgr = AllevikContexts.Context.RootServiceProvider.GetRequiredService<IRedisConnectionManager>();
            try
            {
                conn = connMgr.GetConnection(RedisConnectionString);
                db = conn.GetDatabase();
                // Polly retries only fn, and only on RedisConnectionException, up to three times
                // after waits of 0.5, 1.0 and 1.5 seconds. A failure in GetConnection is not
                // retried and goes straight to the catch.
                return Policy.Handle<RedisConnectionException>().WaitAndRetry(3, (tryCount) => TimeSpan.FromSeconds(0.5 * tryCount)).Execute(() => fn(db));
            }
            catch (Exception ex)
            {
                var logger = AllevikContexts.Context.RootServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<RedisNode>();
                logger.LogError(ex, "RedisNode command failed");
                // Callers get false from Set or default(T) from Get instead of an exception. A
                // false, null or zero result can therefore mean either no data or a failed
                // command.
                return default(T);
            }
        }
    }
}
