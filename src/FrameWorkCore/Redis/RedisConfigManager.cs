/*
 * Builds a StackExchange.Redis connection string from the AppSetting:DefaultCacheServer setting,
 * and a RedisNode named "default" from that string. The node is created once per instance through
 * double-checked locking: a lock-free null check, then a re-check under a static lock, so
 * concurrent first calls create only one node. GetNode calls GetRedisConnectionString while
 * holding its own lock, so the two locks are always taken in that order.
 */
using Microsoft.Extensions.Configuration;
using Allevik.Framework.Security;

namespace Allevik.FrameWorkCore.Redis;

public class RedisConfigManager : IRedisConfigManager
{
    private readonly IConfiguration _configuration;
    private string? _redisConnectionString;
    private readonly IEncryptService _encryptService;

    private static readonly object _nodeLock = new();
    private static readonly object _connStrLock = new();

    public RedisConfigManager(IConfiguration configuration, IEncryptService encryptService)
    {
        _configuration = configuration;
        _encryptService = encryptService;
    }

    private RedisNode? _redisNode;

    public RedisNode GetNode()
    {
        if (_redisNode != null)
        {
            return _redisNode;
        }

        lock (_nodeLock)
        {
            if(_redisNode != null)
                return _redisNode;

            var connStr = GetRedisConnectionString();
            _redisNode = new RedisNode(NodeName.Default, connStr);
            return _redisNode;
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
            {
                return _redisConnectionString;
            }

            string redisConnectionString = _configuration.GetSection("AppSetting:DefaultCacheServer")?.Value!;
            // The decrypt attempt writes its output back into redisConnectionString, and that
            // value is what gets parsed below.
            _encryptService.TrySaltDecrypt(redisConnectionString, out redisConnectionString);
            string result;
            var connectionStringParts = redisConnectionString.Split(',');
            var portSplit = connectionStringParts.Last().Split(':'); // 127.0.0.1:6379
            if (portSplit.Length > 1) // 多个值的新文格式
            {
                var password = "";
                var sslStr = "false";
                var db = 0;
                if (portSplit.Length > 2) password = portSplit[2];
                if (portSplit.Length > 3) sslStr = portSplit[3];
                if (portSplit.Length > 4) int.TryParse(portSplit[4], out db);

                result = $"{portSplit[0]}:{portSplit[1]},ssl={sslStr},password={password},defaultDatabase={db},allowAdmin=true,abortConnect=false,connectRetry=3,connectTimeout=5000";
            }
            else // 老文格式 127.0.0.1:6379,defaultDatabase=2, password=redis_pwd
            {
                // 补全配置参数
                Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Collects key=value settings with case-insensitive keys. Parts without '=', such
                // as host:port, are skipped. A key that appears twice makes Add throw.
                foreach (string cfg in connectionStringParts)
                {
                    string setting = cfg.Trim();
                    if (String.IsNullOrWhiteSpace(setting)) continue;
                    int splitAt = setting.IndexOf('=');
                    if (splitAt == -1)
                        continue;
                    options.Add(setting.Substring(0, splitAt).Trim(), setting.Substring(splitAt + 1).Trim());
                }
                if (!options.ContainsKey("defaultDatabase")) redisConnectionString += $",defaultDatabase=0";
                if (!options.ContainsKey("allowAdmin")) redisConnectionString += $",allowAdmin=true";
                if (!options.ContainsKey("abortConnect")) redisConnectionString += $",abortConnect=false";
                if (!options.ContainsKey("connectRetry")) redisConnectionString += $",connectRetry=3";
                if (!options.ContainsKey("connectTimeout")) redisConnectionString += $",connectTimeout=5000";
                result = redisConnectionString;
            }

            return result;
        }
    }
}
