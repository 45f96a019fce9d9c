/*
 * Wraps a StackExchange.Redis connection behind string keys and values, grouped into hash, string,
 * set, key, list and publish/subscribe operations. Most commands come as a blocking method plus an
 * async twin with the same parameters. Conditional writes take the When enum declared at the end
 * of this file, and several writes accept an optional expiry.
 */
using StackExchange.Redis;

namespace Allevik.Framework.Redis;

public interface IRedisClient
{
    /// <summary>
    /// The raw multiplexer, for commands this interface does not wrap.
    /// </summary>
    ConnectionMultiplexer Connection { get; }

    #region Hash

    /// <summary>
    /// The expiry helpers sit in the Hash region but take only a key and no field.
    /// </summary>
    bool KeyExpire(string key, TimeSpan expiry);

    Task<bool> KeyExpireAsync(string key, TimeSpan expiry);

    TimeSpan? KeyTimeToLive(string key);

    /// <summary>
    /// Writes several fields at once, with overwrite defaulting to false and expiry defaulting to
    /// none.
    /// </summary>
    void HashMSet(string key, IDictionary<string, string> values, TimeSpan? expiry = null, bool overwrite = false);

    Task HashMSetAsync(string key, IDictionary<string, string> values, TimeSpan? expiry = null, bool overwrite = false);

    bool HashSet(string key, string hashField, string value, When when = When.Always);

    Task<bool> HashSetAsync(string key, string hashField, string value, When when = When.Always);

    string HashGet(string key, string hashField);

    Task<string> HashGetAsync(string key, string hashField);

    IDictionary<string, string> HashGetAll(string key);

    Task<IDictionary<string, string>> HashGetAllAsync(string key);

    long HashLength(string key);

    Task<long> HashLengthAsync(string key);

    /// <summary>
    /// For overload choice, HashIncrement(k, f) binds to this long version with a value of 1,
    /// because the double overload has no default. An integer such as 5 also picks the long
    /// version, while 2.5 picks the double one. The decrement calls and the String counterparts
    /// resolve the same way.
    /// </summary>
    long HashIncrement(string key, string field, long value = 1);

    Task<long> HashIncrementAsync(string key, string field, long value = 1);

    double HashIncrement(string key, string field, double value);

    Task<double> HashIncrementAsync(string key, string field, double value);

    long HashDecrement(string key, string field, long value = 1);

    Task<long> HashDecrementAsync(string key, string field, long value = 1);

    double HashDecrement(string key, string field, double value);

    Task<double> HashDecrementAsync(string key, string field, double value);

    bool HashDelete(string key, string hashField);

    Task<bool> HashDeleteAsync(string key, string hashField);

    /// <summary>
    /// The array form returns a count instead of a bool.
    /// </summary>
    long HashDelete(string key, string[] hashFields);

    Task<long> HashDeleteAsync(string key, string[] hashFields);
    #endregion

    #region String

    bool StringSet(string key, string value, TimeSpan? expiry = null, When when = When.Always);

    Task<bool> StringSetAsync(string key, string value, TimeSpan? expiry = null, When when = When.Always);

    string StringGet(string key);

    Task<string> StringGetAsync(string key);

    bool StringGetBit(string key, long offset);

    Task<bool> StringGetBitAsync(string key, long offset);

    /// <summary>
    /// The multi-key string calls take a prefixKey alongside the individual keys or pairs.
    /// </summary>
    void StringMSet(string prefixKey, KeyValuePair<string, string>[] kvs, TimeSpan? expiry = null, When when = When.Always);

    Task StringMSetAsync(string prefixKey, KeyValuePair<string, string>[] kvs, TimeSpan? expiry = null, When when = When.Always);

    string[] StringMGet(string prefixKey, string[] keys);

    Task<string[]> StringMGetAsync(string prefixKey, string[] keys);

    long StringIncrement(string key, long value = 1);

    Task<long> StringIncrementAsync(string key, long value = 1);

    double StringIncrement(string key, double value);

    Task<double> StringIncrementAsync(string key, double value);

    long StringDecrement(string key, long value = 1);

    Task<long> StringDecrementAsync(string key, long value = 1);

    double StringDecrement(string key, double value);

    Task<double> StringDecrementAsync(string key, double value);

    /// <summary>
    /// The lock calls are async only. Each takes the lock key, and take and extend also take an
    /// expiry.
    /// </summary>
    Task<bool> LockTakeAsync(string lockKey, TimeSpan expire);

    Task<bool> LockReleaseAsync(string lockKey);

    Task<bool> LockExtendAsync(string lockKey, TimeSpan expire);
    #endregion

    #region Set

    bool SetAdd(string key, string value);

    Task<bool> SetAddAsync(string key, string value);

    long SetAdd(string key, string[] value);

    Task<long> SetAddAsync(string key, string[] value);

    bool SetContains(string key, string value);

    Task<bool> SetContainsAsync(string key, string value);

    List<string> SetMembers(string key);

    Task<List<string>> SetMembersAsync(string key);

    bool SetRemove(string key, string value);

    Task<bool> SetRemoveAsync(string key, string value);
    #endregion

    #region Key

    bool KeyDelete(string key);

    Task<bool> KeyDeleteAsync(string key);

    /// <summary>
    /// The bulk delete takes a prefixKey plus keys and returns a count.
    /// </summary>
    long KeyDelete(string prefixKey, string[] keys);

    Task<long> KeyDeleteAsync(string prefixKey, string[] keys);

    bool KeyExists(string key);

    Task<bool> KeyExistsAsync(string key);

    /// <summary>
    /// Matches keys by pattern and has no async twin.
    /// </summary>
    IEnumerable<string> Keys(string pattern);
    #endregion

    #region list
    /// <summary>
    /// The push calls return a long and accept an optional expiry, each in single-value and array
    /// forms.
    /// </summary>
    long ListRightPush(string key, string value, TimeSpan? expiry = null);

    long ListRightPush(string key, string[] values, TimeSpan? expiry = null);

    Task<long> ListRightPushAsync(string key, string value, TimeSpan? expiry = null);

    Task<long> ListRightPushAsync(string key, string[] values, TimeSpan? expiry = null);

    long ListLeftPush(string key, string value, TimeSpan? expiry = null);

    long ListLeftPush(string key, string[] values, TimeSpan? expiry = null);

    Task<long> ListLeftPushAsync(string key, string value, TimeSpan? expiry = null);

    Task<long> ListLeftPushAsync(string key, string[] values, TimeSpan? expiry = null);

    string ListLeftPop(string key);

    Task<string> ListLeftPopAsync(string key);

    string ListRightPop(string key);

    Task<string> ListRightPopAsync(string key);

    long ListLength(string key);

    Task<long> ListLengthAsync(string key);

    /// <summary>
    /// The defaults 0 and -1 follow Redis LRANGE indexing, where -1 is the last element, so a call
    /// with only the key asks for the whole list.
    /// </summary>
    List<string> ListRange(string key, long start = 0, long end = -1);

    Task<List<string>> ListRangeAsync(string key, long start = 0, long end = -1);
    #endregion

    #region 发布/订阅

    /// <summary>
    /// 发布
    /// </summary>
    long Publish(string channel, string message, int maxMessageSize = 4096, bool throwOnError = true);

    /// <summary>
    /// Publish and the subscribe calls have no async twins. Plain handlers get two strings and
    /// pattern handlers get three, and onError gets the same strings plus the Exception.
    /// </summary>
    void Subscribe(Action<string, string> handler, List<string> channels, Action<string, string, Exception> onError = null);

    void PatternSubscribe(Action<string, string, string> handler, List<string> patterns, Action<string, string, string, Exception> onError = null);
    /// <summary>
    /// 取消订阅
    /// </summary>
    void Unsubscribe(List<string> channels);

    void UnsubscribeAll();

    /// <summary>
    /// 取消订阅(按照模式匹配)
    /// </summary>
    void PatternUnsubscribe(List<string> patterns);

    void PatternUnsubscribeAll();
    #endregion
}

/// <summary>
/// Declared in this namespace, so inside this file it takes precedence over
/// StackExchange.Redis.When.
/// </summary>
public enum When
{
    /// <summary>
    /// 始终覆盖
    /// </summary>
    Always = 0,

    /// <summary>
    /// 只有当key对应的内容存在时覆盖
    /// </summary>
    Exists = 1,

    /// <summary>
    /// 只有当key对应的内容不存在时覆盖
    /// </summary>
    NotExists = 2
}
