/*
 * IRedisClient is implemented directly on StackExchange.Redis. Every command resolves the default
 * node and runs through that node's Get, GetAsync or Set wrapper, while pub/sub uses the
 * connection manager's multiplexer for the node's connection string. The multi-key methods put a
 * caller-supplied prefix before each key. Locks carry a per-instance token, and subscriptions are
 * recorded per instance, so releases and unsubscribes touch only what this instance created.
 * Compound steps, such as a write followed by an expire, are separate commands rather than one
 * atomic step.
 */
using System.Text;
using Allevik.FrameWorkCore.Redis;
using StackExchange.Redis;

namespace Allevik.Framework.Redis.DirectRedisClients;

/// <summary>
/// IRedisClient straight on the framework's default Redis node. Failed commands are logged by the
/// node and give the type's default.
/// </summary>
public class DirectRedisClient : IRedisClient
{
    private readonly IRedisConfigManager _redisConfigManager;
    private readonly IRedisConnectionManager _redisConnectionManager;

    // The value locks taken through this client hold, so only this client releases or extends them.
    private readonly string _lockToken = $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";

    // The handlers this client subscribed, by channel or pattern, so unsubscribing drops exactly these.
    private readonly Dictionary<(string Name, bool IsPattern), List<Action<RedisChannel, RedisValue>>> _subscriptions = new();

    public DirectRedisClient(IRedisConfigManager redisConfigManager, IRedisConnectionManager redisConnectionManager)
    {
        _redisConfigManager = redisConfigManager;
        _redisConnectionManager = redisConnectionManager;
    }

    /// <summary>
    /// The node is resolved anew on every access rather than cached, and Connection resolves it
    /// again for itself.
    /// </summary>
    private RedisNode Node => _redisConfigManager.GetNode();

    public ConnectionMultiplexer Connection => _redisConnectionManager.GetConnection(Node.RedisConnectionString);

    private static RedisValue[] Values(IEnumerable<string> values) => values.Select(x => (RedisValue)x).ToArray();

    /// <summary>
    /// The prefix is plain concatenation: prefix "user:" with keys "1" and "2" gives user:1 and
    /// user:2. A null prefix adds nothing.
    /// </summary>
    private static RedisKey[] PrefixedKeys(string prefixKey, IEnumerable<string> keys) => keys.Select(x => (RedisKey)(prefixKey + x)).ToArray();

    /// <summary>
    /// A null input stays null, so an empty result from the node wrapper passes through unchanged.
    /// </summary>
    private static List<string> Strings(IEnumerable<RedisValue> values) => values?.Select(x => (string)x).ToList();

    #region Hash

    public bool KeyExpire(string key, TimeSpan expiry) => Node.Get(db => db.KeyExpire(key, expiry));

    public Task<bool> KeyExpireAsync(string key, TimeSpan expiry) => Node.GetAsync(db => db.KeyExpireAsync(key, expiry));

    public TimeSpan? KeyTimeToLive(string key) => Node.Get(db => db.KeyTimeToLive(key));

    /// <summary>
    /// With overwrite, a single HSET writes all fields. Without it, each field goes through its own
    /// HSETNX, so existing fields keep their values and the writes are not atomic as a group. The
    /// expiry applies to the whole hash key, even when no field was written.
    /// </summary>
    public void HashMSet(string key, IDictionary<string, string> values, TimeSpan? expiry = null, bool overwrite = false)
    {
        Node.Set(db =>
        {
            if (overwrite)
                db.HashSet(key, values.Select(x => new HashEntry(x.Key, x.Value)).ToArray());
            else
                foreach (var value in values)
                    db.HashSet(key, value.Key, value.Value, StackExchange.Redis.When.NotExists);
            // The result is true when no expiry is asked for; otherwise it is whether EXPIRE
            // succeeded.
            return expiry == null || db.KeyExpire(key, expiry);
        });
    }

    /// <summary>
    /// Same steps as HashMSet, awaited one after another. The bool from GetAsync is discarded.
    /// </summary>
    public async Task HashMSetAsync(string key, IDictionary<string, string> values, TimeSpan? expiry = null, bool overwrite = false)
    {
        await Node.GetAsync(async db =>
        {
            if (overwrite)
                await db.HashSetAsync(key, values.Select(x => new HashEntry(x.Key, x.Value)).ToArray());
            else
                foreach (var value in values)
                    await db.HashSetAsync(key, value.Key, value.Value, StackExchange.Redis.When.NotExists);
            return expiry == null || await db.KeyExpireAsync(key, expiry);
        });
    }

    /// <summary>
    /// The framework's When is mapped through ToWhen to the library's When; NotExists makes this an
    /// HSETNX.
    /// </summary>
    public bool HashSet(string key, string hashField, string value, When when = When.Always)
        => Node.Set(db => db.HashSet(key, hashField, value, when.ToWhen()));

    public Task<bool> HashSetAsync(string key, string hashField, string value, When when = When.Always)
        => Node.GetAsync(db => db.HashSetAsync(key, hashField, value, when.ToWhen()));

    /// <summary>
    /// Casting a missing field to string gives null.
    /// </summary>
    public string HashGet(string key, string hashField) => Node.Get(db => (string)db.HashGet(key, hashField));

    public Task<string> HashGetAsync(string key, string hashField) => Node.GetAsync(async db => (string)await db.HashGetAsync(key, hashField));

    /// <summary>
    /// Field names are unique within a hash, so ToDictionary cannot meet a duplicate key.
    /// </summary>
    public IDictionary<string, string> HashGetAll(string key)
        => Node.Get(db => db.HashGetAll(key).ToDictionary(x => (string)x.Name, x => (string)x.Value));

    public Task<IDictionary<string, string>> HashGetAllAsync(string key)
        => Node.GetAsync<IDictionary<string, string>>(async db => (await db.HashGetAllAsync(key)).ToDictionary(x => (string)x.Name, x => (string)x.Value));

    public long HashLength(string key) => Node.Get(db => db.HashLength(key));

    public Task<long> HashLengthAsync(string key) => Node.GetAsync(db => db.HashLengthAsync(key));

    /// <summary>
    /// The long overload sends HINCRBY and the double overload HINCRBYFLOAT. Passing 1.0 selects
    /// the double overload.
    /// </summary>
    public long HashIncrement(string key, string field, long value = 1) => Node.Get(db => db.HashIncrement(key, field, value));

    public Task<long> HashIncrementAsync(string key, string field, long value = 1) => Node.GetAsync(db => db.HashIncrementAsync(key, field, value));

    public double HashIncrement(string key, string field, double value) => Node.Get(db => db.HashIncrement(key, field, value));

    public Task<double> HashIncrementAsync(string key, string field, double value) => Node.GetAsync(db => db.HashIncrementAsync(key, field, value));

    public long HashDecrement(string key, string field, long value = 1) => Node.Get(db => db.HashDecrement(key, field, value));

    public Task<long> HashDecrementAsync(string key, string field, long value = 1) => Node.GetAsync(db => db.HashDecrementAsync(key, field, value));

    public double HashDecrement(string key, string field, double value) => Node.Get(db => db.HashDecrement(key, field, value));

    public Task<double> HashDecrementAsync(string key, string field, double value) => Node.GetAsync(db => db.HashDecrementAsync(key, field, value));

    public bool HashDelete(string key, string hashField) => Node.Get(db => db.HashDelete(key, hashField));

    public Task<bool> HashDeleteAsync(string key, string hashField) => Node.GetAsync(db => db.HashDeleteAsync(key, hashField));

    public long HashDelete(string key, string[] hashFields) => Node.Get(db => db.HashDelete(key, Values(hashFields)));

    public Task<long> HashDeleteAsync(string key, string[] hashFields) => Node.GetAsync(db => db.HashDeleteAsync(key, Values(hashFields)));

    #endregion

    #region String

    /// <summary>
    /// A null expiry writes the value with no TTL.
    /// </summary>
    public bool StringSet(string key, string value, TimeSpan? expiry = null, When when = When.Always)
        => Node.Set(db => db.StringSet(key, value, expiry, when: when.ToWhen()));

    public Task<bool> StringSetAsync(string key, string value, TimeSpan? expiry = null, When when = When.Always)
        => Node.GetAsync(db => db.StringSetAsync(key, value, expiry, when: when.ToWhen()));

    public string StringGet(string key) => Node.Get(db => (string)db.StringGet(key));

    public Task<string> StringGetAsync(string key) => Node.GetAsync(async db => (string)await db.StringGetAsync(key));

    public bool StringGetBit(string key, long offset) => Node.Get(db => db.StringGetBit(key, offset));

    public Task<bool> StringGetBitAsync(string key, long offset) => Node.GetAsync(db => db.StringGetBitAsync(key, offset));

    private static KeyValuePair<RedisKey, RedisValue>[] PrefixedPairs(string prefixKey, KeyValuePair<string, string>[] kvs)
        => kvs.Select(x => new KeyValuePair<RedisKey, RedisValue>(prefixKey + x.Key, x.Value)).ToArray();

    /// <summary>
    /// MSET, or MSETNX with When.NotExists, writes all pairs in one command. The expiries follow as
    /// one separate command per key, and only when the write reported success. Under MSETNX a
    /// single existing key blocks the whole write, so no expiry is set either.
    /// </summary>
    public void StringMSet(string prefixKey, KeyValuePair<string, string>[] kvs, TimeSpan? expiry = null, When when = When.Always)
    {
        var pairs = PrefixedPairs(prefixKey, kvs);
        Node.Set(db =>
        {
            var written = db.StringSet(pairs, when.ToWhen());
            if (written && expiry != null)
                foreach (var pair in pairs)
                    db.KeyExpire(pair.Key, expiry);
            return written;
        });
    }

    public async Task StringMSetAsync(string prefixKey, KeyValuePair<string, string>[] kvs, TimeSpan? expiry = null, When when = When.Always)
    {
        var pairs = PrefixedPairs(prefixKey, kvs);
        await Node.GetAsync(async db =>
        {
            var written = await db.StringSetAsync(pairs, when.ToWhen());
            if (written && expiry != null)
                foreach (var pair in pairs)
                    await db.KeyExpireAsync(pair.Key, expiry);
            return written;
        });
    }

    /// <summary>
    /// Results keep the order of the keys, and a missing key gives null at its position.
    /// </summary>
    public string[] StringMGet(string prefixKey, string[] keys)
        => Node.Get(db => db.StringGet(PrefixedKeys(prefixKey, keys)).Select(x => (string)x).ToArray());

    public Task<string[]> StringMGetAsync(string prefixKey, string[] keys)
        => Node.GetAsync(async db => (await db.StringGetAsync(PrefixedKeys(prefixKey, keys))).Select(x => (string)x).ToArray());

    public long StringIncrement(string key, long value = 1) => Node.Get(db => db.StringIncrement(key, value));

    public Task<long> StringIncrementAsync(string key, long value = 1) => Node.GetAsync(db => db.StringIncrementAsync(key, value));

    public double StringIncrement(string key, double value) => Node.Get(db => db.StringIncrement(key, value));

    public Task<double> StringIncrementAsync(string key, double value) => Node.GetAsync(db => db.StringIncrementAsync(key, value));

    public long StringDecrement(string key, long value = 1) => Node.Get(db => db.StringDecrement(key, value));

    public Task<long> StringDecrementAsync(string key, long value = 1) => Node.GetAsync(db => db.StringDecrementAsync(key, value));

    public double StringDecrement(string key, double value) => Node.Get(db => db.StringDecrement(key, value));

    public Task<double> StringDecrementAsync(string key, double value) => Node.GetAsync(db => db.StringDecrementAsync(key, value));

    /// <summary>
    /// The lock's value is this instance's _lockToken, so release and extend succeed only while
    /// this instance still holds the lock. Another DirectRedisClient, even in the same process, has
    /// a different Guid in its token.
    /// </summary>
    public Task<bool> LockTakeAsync(string lockKey, TimeSpan expire) => Node.GetAsync(db => db.LockTakeAsync(lockKey, _lockToken, expire));

    /// <summary>
    /// Returns false when the lock has expired or is held under another token.
    /// </summary>
    public Task<bool> LockReleaseAsync(string lockKey) => Node.GetAsync(db => db.LockReleaseAsync(lockKey, _lockToken));

    public Task<bool> LockExtendAsync(string lockKey, TimeSpan expire) => Node.GetAsync(db => db.LockExtendAsync(lockKey, _lockToken, expire));

    #endregion

    #region Set

    public bool SetAdd(string key, string value) => Node.Get(db => db.SetAdd(key, value));

    public Task<bool> SetAddAsync(string key, string value) => Node.GetAsync(db => db.SetAddAsync(key, value));

    public long SetAdd(string key, string[] value) => Node.Get(db => db.SetAdd(key, Values(value)));

    public Task<long> SetAddAsync(string key, string[] value) => Node.GetAsync(db => db.SetAddAsync(key, Values(value)));

    public bool SetContains(string key, string value) => Node.Get(db => db.SetContains(key, value));

    public Task<bool> SetContainsAsync(string key, string value) => Node.GetAsync(db => db.SetContainsAsync(key, value));

    /// <summary>
    /// Redis sets are unordered, so the member order is not fixed.
    /// </summary>
    public List<string> SetMembers(string key) => Node.Get(db => Strings(db.SetMembers(key)));

    public Task<List<string>> SetMembersAsync(string key) => Node.GetAsync(async db => Strings(await db.SetMembersAsync(key)));

    public bool SetRemove(string key, string value) => Node.Get(db => db.SetRemove(key, value));

    public Task<bool> SetRemoveAsync(string key, string value) => Node.GetAsync(db => db.SetRemoveAsync(key, value));

    #endregion

    #region Key

    public bool KeyDelete(string key) => Node.Get(db => db.KeyDelete(key));

    public Task<bool> KeyDeleteAsync(string key) => Node.GetAsync(db => db.KeyDeleteAsync(key));

    public long KeyDelete(string prefixKey, string[] keys) => Node.Get(db => db.KeyDelete(PrefixedKeys(prefixKey, keys)));

    public Task<long> KeyDeleteAsync(string prefixKey, string[] keys) => Node.GetAsync(db => db.KeyDeleteAsync(PrefixedKeys(prefixKey, keys)));

    public bool KeyExists(string key) => Node.Get(db => db.KeyExists(key));

    public Task<bool> KeyExistsAsync(string key) => Node.GetAsync(db => db.KeyExistsAsync(key));

    /// <summary>
    /// Every endpoint of the multiplexer is scanned, so a replica reports the same keys as its
    /// primary; Distinct removes those duplicates. All matches are gathered into a list before
    /// returning.
    /// </summary>
    public IEnumerable<string> Keys(string pattern)
        => Node.Get(db => db.Multiplexer.GetEndPoints()
            .SelectMany(endPoint => db.Multiplexer.GetServer(endPoint).Keys(db.Database, pattern))
            .Select(x => (string)x).Distinct().ToList());

    #endregion

    #region list

    /// <summary>
    /// All push overloads share this step: the push runs first, then the expiry is set on the whole
    /// list key as a separate command, so each push with an expiry resets the list's TTL. The
    /// returned value is the list length after the push.
    /// </summary>
    private long Push(string key, TimeSpan? expiry, Func<IDatabase, long> push)
        => Node.Get(db =>
        {
            var length = push(db);
            if (expiry != null)
                db.KeyExpire(key, expiry);
            return length;
        });

    private Task<long> PushAsync(string key, TimeSpan? expiry, Func<IDatabase, Task<long>> push)
        => Node.GetAsync(async db =>
        {
            var length = await push(db);
            if (expiry != null)
                await db.KeyExpireAsync(key, expiry);
            return length;
        });

    public long ListRightPush(string key, string value, TimeSpan? expiry = null) => Push(key, expiry, db => db.ListRightPush(key, value));

    public long ListRightPush(string key, string[] values, TimeSpan? expiry = null) => Push(key, expiry, db => db.ListRightPush(key, Values(values)));

    public Task<long> ListRightPushAsync(string key, string value, TimeSpan? expiry = null) => PushAsync(key, expiry, db => db.ListRightPushAsync(key, value));

    public Task<long> ListRightPushAsync(string key, string[] values, TimeSpan? expiry = null) => PushAsync(key, expiry, db => db.ListRightPushAsync(key, Values(values)));

    public long ListLeftPush(string key, string value, TimeSpan? expiry = null) => Push(key, expiry, db => db.ListLeftPush(key, value));

    public long ListLeftPush(string key, string[] values, TimeSpan? expiry = null) => Push(key, expiry, db => db.ListLeftPush(key, Values(values)));

    public Task<long> ListLeftPushAsync(string key, string value, TimeSpan? expiry = null) => PushAsync(key, expiry, db => db.ListLeftPushAsync(key, value));

    public Task<long> ListLeftPushAsync(string key, string[] values, TimeSpan? expiry = null) => PushAsync(key, expiry, db => db.ListLeftPushAsync(key, Values(values)));

    /// <summary>
    /// Popping from a missing or empty list gives null.
    /// </summary>
    public string ListLeftPop(string key) => Node.Get(db => (string)db.ListLeftPop(key));

    public Task<string> ListLeftPopAsync(string key) => Node.GetAsync(async db => (string)await db.ListLeftPopAsync(key));

    public string ListRightPop(string key) => Node.Get(db => (string)db.ListRightPop(key));

    public Task<string> ListRightPopAsync(string key) => Node.GetAsync(async db => (string)await db.ListRightPopAsync(key));

    public long ListLength(string key) => Node.Get(db => db.ListLength(key));

    public Task<long> ListLengthAsync(string key) => Node.GetAsync(db => db.ListLengthAsync(key));

    /// <summary>
    /// Both bounds are inclusive, and negative values count from the end. The defaults 0 and -1
    /// return the whole list; start 0 with end 1 returns the first two items.
    /// </summary>
    public List<string> ListRange(string key, long start = 0, long end = -1) => Node.Get(db => Strings(db.ListRange(key, start, end)));

    public Task<List<string>> ListRangeAsync(string key, long start = 0, long end = -1)
        => Node.GetAsync(async db => Strings(await db.ListRangeAsync(key, start, end)));

    #endregion

    #region 发布/订阅

    /// <summary>
    /// A message over maxMessageSize UTF-8 bytes is not sent. With throwOnError false, failures give
    /// 0 receivers instead of an exception.
    /// </summary>
    public long Publish(string channel, string message, int maxMessageSize = 4096, bool throwOnError = true)
    {
        // The size check is inside the try, so with throwOnError false an oversize message also
        // returns 0.
        try
        {
            // The limit counts bytes, not characters. 2048 two-byte characters make 4096 bytes and
            // pass the default limit; 2049 of them do not.
            if (Encoding.UTF8.GetByteCount(message ?? string.Empty) > maxMessageSize)
                throw new ArgumentException($"The message is over {maxMessageSize} bytes", nameof(message));
            // RedisChannel.Literal makes the name match exactly, even when it contains glob
            // characters. The result is the receiver count Redis reports.
            return Connection.GetSubscriber().Publish(RedisChannel.Literal(channel), message);
        }
        catch (Exception) when (!throwOnError)
        {
            return 0;
        }
    }

    /// <summary>
    /// Each channel gets its own wrapper that catches exceptions from the handler and passes them
    /// to onError. With no onError, those exceptions are swallowed.
    /// </summary>
    public void Subscribe(Action<string, string> handler, List<string> channels, Action<string, string, Exception> onError = null)
    {
        foreach (var channel in channels)
        {
            AddSubscription(channel, false, (redisChannel, message) =>
            {
                try { handler(redisChannel, message); }
                catch (Exception ex) { onError?.Invoke(redisChannel, message, ex); }
            });
        }
    }

    /// <summary>
    /// The handler receives the matching pattern along with the actual channel. foreach gives each
    /// iteration a fresh pattern variable, so each wrapper captures its own pattern.
    /// </summary>
    public void PatternSubscribe(Action<string, string, string> handler, List<string> patterns, Action<string, string, string, Exception> onError = null)
    {
        foreach (var pattern in patterns)
        {
            AddSubscription(pattern, true, (redisChannel, message) =>
            {
                try { handler(pattern, redisChannel, message); }
                catch (Exception ex) { onError?.Invoke(pattern, redisChannel, message, ex); }
            });
        }
    }

    public void Unsubscribe(List<string> channels) => RemoveSubscriptions(channels, false);

    /// <summary>
    /// Only this instance's literal channels are dropped; patterns need PatternUnsubscribeAll.
    /// </summary>
    public void UnsubscribeAll() => RemoveSubscriptions(null, false);

    public void PatternUnsubscribe(List<string> patterns) => RemoveSubscriptions(patterns, true);

    public void PatternUnsubscribeAll() => RemoveSubscriptions(null, true);

    private static RedisChannel ToChannel(string name, bool isPattern) => isPattern ? RedisChannel.Pattern(name) : RedisChannel.Literal(name);

    /// <summary>
    /// The subscription is made on the server first, then the exact wrapper delegate is recorded
    /// under (name, isPattern). Keeping the delegate lets RemoveSubscriptions pass the same
    /// instance back, so only that handler is removed. Subscribing the same channel twice keeps
    /// both handlers.
    /// </summary>
    private void AddSubscription(string name, bool isPattern, Action<RedisChannel, RedisValue> handler)
    {
        Connection.GetSubscriber().Subscribe(ToChannel(name, isPattern), handler);
        // The Dictionary is not thread-safe, so every read and write of it happens under this
        // lock.
        lock (_subscriptions)
        {
            if (!_subscriptions.TryGetValue((name, isPattern), out var handlers))
                _subscriptions[(name, isPattern)] = handlers = new List<Action<RedisChannel, RedisValue>>();
            handlers.Add(handler);
        }
    }

    /// <summary>
    /// names null: every channel (or pattern) this client subscribed.
    /// </summary>
    private void RemoveSubscriptions(List<string> names, bool isPattern)
    {
        var subscriber = Connection.GetSubscriber();
        lock (_subscriptions)
        {
            // ToList copies the matching keys first, so entries can be removed while the loop
            // runs. Names this instance never subscribed are skipped, and a pattern call never
            // touches literal channels, or the reverse.
            foreach (var key in _subscriptions.Keys.Where(x => x.IsPattern == isPattern && (names == null || names.Contains(x.Name))).ToList())
            {
                foreach (var handler in _subscriptions[key])
                    subscriber.Unsubscribe(ToChannel(key.Name, isPattern), handler);
                _subscriptions.Remove(key);
            }
        }
    }

    #endregion
}
