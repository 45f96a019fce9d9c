using Microsoft.Extensions.Configuration;
using Allevik.Framework.AllevikContexts;
using Allevik.Framework.Security;

namespace Allevik.FrameWorkCore.Redis;

public class NodeName
{
    public const string Default = "default";
}

/// <summary>
/// A node holds only a connection string. Each call fetches the shared multiplexer from
/// IRedisConnectionManager.
/// </summary>
public class RedisNode
{
    public RedisNode(string nodeName, string redisConnectionString)
    {
        NodeName = nodeName;
        RedisConnectionString = redisConnectionString;
    }
    public string NodeName { get; private set; }
    public string RedisConnectionString { get; private set; }

    public bool Set(Func<IDatabase, bool> fn)
    {
        return doRedisFunc(fn);
    }

    public T? Get<T>(Func<IDatabase, T> fn)
    {
        return doRedisFunc(fn);
    }

    /// <summary>
    /// The call retries fn up to three more times on RedisConnectionException, waiting 0.5s, 1s,
    /// then 1.5s. Any other exception, or a fourth failure, is logged and returns default(T), so
    /// Set then reports false.
    /// </summary>
    private T? doRedisFunc<T>(Func<IDatabase, T> fn)
    {
        ConnectionMultiplexer? conn = null;
        // These are resolved from the root provider, so nodes work outside a request scope.
        IRedisConnectionManager redisConnectionManager = Context.RootServiceProvider.GetRequiredService<IRedisConnectionManager>();
        try
        {
            conn = redisConnectionManager.GetConnection(RedisConnectionString);
            IDatabase db = conn.GetDatabase();
            return Policy<T>.Handle<RedisConnectionException>().WaitAndRetry(3, tryCount =>
            {
                return TimeSpan.FromSeconds(0.5 * tryCount);
            })
            .Execute(() =>
            {
                return fn(db);
            });
        }
        catch (Exception ex)
        {
            ILogger<RedisNode> logger = Context.RootServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<RedisNode>();

            // conn is still null if GetConnection threw. The cache entry is evicted either way, so
            // the next call builds a new connection.
            redisConnectionManager.Dispose(RedisConnectionString, conn);
            logger.LogError(ex, "RedisNode.GetSlave<T>.Error类型转换异常");
            return default(T);
        }
    }
}

public interface IRedisConfigManager
{
    RedisNode GetNode();
    string GetRedisConnectionString();
}

public class RedisConfigManager : IRedisConfigManager
{
    private readonly IConfiguration _configuration;
    private string? _redisConnectionString;
    private readonly IEncryptService _encryptService;
    private RedisNode? _redisNodes;

    public RedisConfigManager(IConfiguration configuration, IEncryptService encryptService)
    {
        _configuration = configuration;
        _encryptService = encryptService;
    }
    
    /// <summary>
    /// This is double-checked locking, so concurrent first calls create only one node per manager.
    /// </summary>
    public RedisNode GetNode()
    {
        if (_redisNodes != null)
        {
            return _redisNodes;
        }
        
        lock (_nodeLock)
        {
            if (_redisNodes != null)
                return _redisNodes;

            string redisConnectionString = GetRedisConnectionString();
            _redisNodes = new RedisNode(NodeName.Default, redisConnectionString);
            return _redisNodes;
        }
    }

    public string GetRedisConnectionString()
    {
        if (_redisConnectionString != null)
        {
            return _redisConnectionString;
        }

        lock (_connStrLock)
        {
            if (_redisConnectionString != null)
                return _redisConnectionString;
            // The configured value may be salt-encrypted; the decrypted output replaces it.
            string defaultCacheServer = _configuration.GetSection("AppSetting:DefaultCacheServer")?.Value!;
            _encryptService.TrySaltDecrypt(defaultCacheServer, out defaultCacheServer);
            string redisConnectionString;
            //检测defaultCacheServer中是否包含键值对
            string[] values = defaultCacheServer.Split(',');
            string[] addrs = values.Last().Split(':');
            if (addrs.Length > 1)
            {
                string password = "";
                string ssl = "false";
                int defaultCacheServerDatabase = 0;
                if (addrs.Length > 2) password = addrs[2];
                if (addrs.Length > 3) ssl = addrs[3];
                // int.TryParse leaves 0 on failure, so a non-numeric db selects database 0.
                if (addrs.Length > 4) int.TryParse(addrs[4], out defaultCacheServerDatabase);
                redisConnectionString = $"{(addrs[0])}:{(addrs[1])},ssl={(ssl)},password={password},defaultDatabase={(defaultCacheServerDatabase)},allowAdmin=true,abortConnect=false,connectRetry=3,connectTimeout=5000";
            }
            else
            {
                // In the key=value form, existing options are kept and only missing defaults are
                // appended. Keys compare case-insensitively. Parts without '=', such as the host,
                // are ignored. A repeated key makes Dictionary.Add throw.
                Dictionary<string, string> newConnStringDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string tempStr in values)
                {
                    string trimTempStr = tempStr.Trim();
                    if (!string.IsNullOrWhiteSpace(trimTempStr))
                    {
                        int seperatorIndex = trimTempStr.IndexOf('=');
                        if (seperatorIndex != -1)
                        {
                            newConnStringDictionary.Add(trimTempStr[..seperatorIndex].Trim(), trimTempStr[(seperatorIndex + 1)..].Trim());
                        }
                    }
                }

                if (!newConnStringDictionary.ContainsKey("defaultDatabase"))
                {
                    defaultCacheServer += ",defaultDatabase=0";
                }

                if (!newConnStringDictionary.ContainsKey("allowAdmin"))
                {
                    defaultCacheServer += ",allowAdmin=true";
                }

                if (!newConnStringDictionary.ContainsKey("abortConnect"))
                {
                    defaultCacheServer += ",abortConnect=false";
                }

                if (!newConnStringDictionary.ContainsKey("connectRetry"))
                {
                    defaultCacheServer += ",connectRetry=3";
                }

                if (!newConnStringDictionary.ContainsKey("connectTimeout"))
                {
                    defaultCacheServer += ",connectTimeout=5000";
                }

                redisConnectionString = defaultCacheServer;
            }
            return redisConnectionString;
        }
    }

    /// <summary>
    /// The locks are static, so every manager instance shares them.
    /// </summary>
    private static readonly object _nodeLock = new();
    private static readonly object _connStrLock = new();
}
