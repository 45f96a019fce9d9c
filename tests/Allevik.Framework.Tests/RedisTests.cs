/*
 * Integration tests for the IRedisClient taken from the shared host's services, covering strings,
 * hashes, sets, lists, keys, locks and pub/sub. The last two tests build RedisConfigManager and
 * DefaultEncryptService directly. Every instance gets its own key prefix of test:, a GUID and a
 * colon. xUnit creates a new instance for each test, so each test's keys are apart from other
 * tests and runs, and a Keys pattern on the prefix sees only that test's keys.
 */
using Allevik.Framework.Redis;
using Allevik.Framework.Security;
using Allevik.FrameWorkCore.Redis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Framework.Tests;

[Collection("host")]
public class RedisTests
{
    private readonly IRedisClient _redis;
    /// <summary>
    /// The N format gives 32 hex digits without dashes, so the prefix holds no characters that act
    /// in a Keys pattern.
    /// </summary>
    private readonly string _prefix = "test:" + Guid.NewGuid().ToString("N") + ":";

    public RedisTests(HostFixture fixture) => _redis = fixture.Host.Services.GetRequiredService<IRedisClient>();

    [Fact]
    public async Task Strings_with_expiry_and_condition()
    {
        var key = _prefix + "s";
        Assert.True(_redis.StringSet(key, "v1", TimeSpan.FromMinutes(5)));
        Assert.Equal("v1", _redis.StringGet(key));
        // The TTL is read right after 5 minutes were set, so it must lie between 4 and 5 minutes.
        // Value would throw if no expiry existed.
        Assert.InRange(_redis.KeyTimeToLive(key).Value, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        // NotExists makes this set fail on the existing key and leave v1 in place, while Exists on
        // the next call succeeds.
        Assert.False(await _redis.StringSetAsync(key, "v2", when: When.NotExists));
        Assert.Equal("v1", await _redis.StringGetAsync(key));
        Assert.True(_redis.StringSet(key, "v3", when: When.Exists));

        // MSet and MGet apply the prefix to each short key. A missing key comes back as null in
        // its own position, so results keep the request order.
        _redis.StringMSet(_prefix, new[] { new KeyValuePair<string, string>("a", "1"), new KeyValuePair<string, string>("b", "2") });
        Assert.Equal(new[] { "1", null, "2" }, _redis.StringMGet(_prefix, new[] { "a", "missing", "b" }));
    }

    [Fact]
    public async Task Hashes_keep_fields_and_count()
    {
        var key = _prefix + "h";
        _redis.HashMSet(key, new Dictionary<string, string> { ["f"] = "old" });
        // With overwrite false, f keeps old while the new field g is still written.
        _redis.HashMSet(key, new Dictionary<string, string> { ["f"] = "new", ["g"] = "x" }, overwrite: false);
        Assert.Equal("old", _redis.HashGet(key, "f"));
        Assert.Equal("x", await _redis.HashGetAsync(key, "g"));
        await _redis.HashMSetAsync(key, new Dictionary<string, string> { ["f"] = "new" }, overwrite: true);
        Assert.Equal("new", _redis.HashGetAll(key)["f"]);

        // A missing field starts at 0: 1, then +5 gives 6, then -2 gives 4. Decrementing the
        // absent m gives -1.
        Assert.Equal(1, _redis.HashIncrement(key, "n"));
        Assert.Equal(6, _redis.HashIncrement(key, "n", 5));
        Assert.Equal(4, await _redis.HashDecrementAsync(key, "n", 2));
        Assert.Equal(-1, _redis.HashDecrement(key, "m"));
        // Deleting n, m and none returns 2, the count of fields that existed.
        Assert.Equal(2, _redis.HashDelete(key, new[] { "n", "m", "none" }));
    }

    [Fact]
    public void Sets_lists_and_keys()
    {
        // A duplicate in one add counts once, so 2 of a, b, a are new, and adding a again returns
        // false. Member order is not fixed, hence the sort.
        Assert.Equal(2, _redis.SetAdd(_prefix + "set", new[] { "a", "b", "a" }));
        Assert.False(_redis.SetAdd(_prefix + "set", "a"));
        Assert.Equal(new[] { "a", "b" }, _redis.SetMembers(_prefix + "set").OrderBy(x => x));

        Assert.Equal(1, _redis.ListRightPush(_prefix + "list", "1"));
        // Push returns the new length, 1 and then 3. This overload also sets an expiry, which
        // KeyTimeToLive confirms below.
        Assert.Equal(3, _redis.ListRightPush(_prefix + "list", new[] { "2", "3" }, TimeSpan.FromMinutes(1)));
        // A range from index 1 reads to the end, here 2 and 3.
        Assert.Equal(new[] { "2", "3" }, _redis.ListRange(_prefix + "list", 1));
        Assert.Equal("1", _redis.ListLeftPop(_prefix + "list"));
        Assert.True(_redis.KeyTimeToLive(_prefix + "list").HasValue);

        Assert.Equal(new[] { _prefix + "list", _prefix + "set" }, _redis.Keys(_prefix + "*").OrderBy(x => x));
        // KeyDelete prefixes each name and counts only keys that existed, so none adds nothing.
        Assert.Equal(2, _redis.KeyDelete(_prefix, new[] { "set", "list", "none" }));
        Assert.Empty(_redis.Keys(_prefix + "*"));
        Assert.Null(_redis.ListLeftPop(_prefix + "list"));
    }

    [Fact]
    public async Task Lock_is_held_until_released()
    {
        var key = _prefix + "lock";
        Assert.True(await _redis.LockTakeAsync(key, TimeSpan.FromMinutes(1)));
        // A second take fails while the lock is held. After release, a second release returns
        // false and the key can be taken again, and the final release frees it.
        Assert.False(await _redis.LockTakeAsync(key, TimeSpan.FromMinutes(1)));
        Assert.True(await _redis.LockExtendAsync(key, TimeSpan.FromMinutes(2)));
        Assert.True(await _redis.LockReleaseAsync(key));
        Assert.False(await _redis.LockReleaseAsync(key));
        Assert.True(await _redis.LockTakeAsync(key, TimeSpan.FromMinutes(1)));
        await _redis.LockReleaseAsync(key);
    }

    [Fact]
    public async Task Published_messages_reach_subscribers_until_unsubscribed()
    {
        var channel = _prefix + "channel";
        // RunContinuationsAsynchronously keeps the awaiting test code off the subscriber's
        // callback thread, and TrySetResult keeps only the first message.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var patternReceived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _redis.Subscribe((ch, message) => received.TrySetResult(ch + "|" + message), new List<string> { channel });
        _redis.PatternSubscribe((pattern, ch, message) => patternReceived.TrySetResult(pattern + "|" + message), new List<string> { _prefix + "*" });

        // Publish returns the receiver count, 2 here: the channel subscription and the pattern
        // subscription on the prefix.
        Assert.Equal(2, _redis.Publish(channel, "hello"));
        Assert.Equal(channel + "|hello", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The pattern callback receives the pattern it matched, so the result starts with the
        // pattern and not the channel.
        Assert.Equal(_prefix + "*|hello", await patternReceived.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // A 20-character message over a limit of 10 throws by default. With throwOnError false,
        // Publish returns 0 instead.
        Assert.Throws<ArgumentException>(() => _redis.Publish(channel, new string('x', 20), maxMessageSize: 10));
        Assert.Equal(0, _redis.Publish(channel, new string('x', 20), maxMessageSize: 10, throwOnError: false));

        _redis.UnsubscribeAll();
        _redis.PatternUnsubscribeAll();
        // After both unsubscribe calls nobody receives, so the count is 0.
        Assert.Equal(0, _redis.Publish(channel, "again"));
    }

    [Fact]
    public void Connection_string_is_built_from_both_setting_forms()
    {
        // Builds a manager over an in-memory AppSetting:DefaultCacheServer value, using a new
        // DefaultEncryptService unless one is given.
        string Build(string setting, IEncryptService encryptService = null) => new RedisConfigManager(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["AppSetting:DefaultCacheServer"] = setting }).Build(),
            encryptService ?? new DefaultEncryptService()).GetRedisConnectionString();

        // The colon form reads host:port:password:ssl:database. The fixed allowAdmin,
        // abortConnect, connectRetry and connectTimeout options are appended.
        Assert.Equal("cache.local:6380,ssl=true,password=pw,defaultDatabase=3,allowAdmin=true,abortConnect=false,connectRetry=3,connectTimeout=5000",
            Build("cache.local:6380:pw:true:3"));
        // With only host:port, ssl becomes false, password becomes empty and the database becomes
        // 0.
        Assert.Equal("cache.local:6379,ssl=false,password=,defaultDatabase=0,allowAdmin=true,abortConnect=false,connectRetry=3,connectTimeout=5000",
            Build("cache.local:6379"));
        // A value already in comma form keeps its own options and gains no ssl entry, but still
        // gets the fixed options.
        Assert.Equal("cache.local:6379,password=pw,defaultDatabase=2,allowAdmin=true,abortConnect=false,connectRetry=3,connectTimeout=5000",
            Build("cache.local:6379,password=pw,defaultDatabase=2"));

        // An encrypted setting is decrypted with the given service before it is parsed.
        var encryptService = new DefaultEncryptService();
        Assert.StartsWith("cache.local:6381,", Build(encryptService.SaltEncryptString("cache.local:6381"), encryptService));
    }

    [Fact]
    public void Encrypt_service_round_trips_and_passes_plain_text_through()
    {
        var service = new DefaultEncryptService();
        var encrypted = service.SaltEncryptString("secret text");
        // Two encryptions of the same text differ, so each call is salted, and the first still
        // decrypts to the original text.
        Assert.NotEqual(encrypted, service.SaltEncryptString("secret text"));
        Assert.True(service.TrySaltDecrypt(encrypted, out var plain));
        Assert.Equal("secret text", plain);
        // Text not in encrypted form returns false and comes back unchanged, which lets a plain
        // host:port setting through.
        Assert.False(service.TrySaltDecrypt("127.0.0.1:6379", out plain));
        Assert.Equal("127.0.0.1:6379", plain);
        // A SALT: prefix whose body is not Base64 also returns false.
        Assert.False(service.TrySaltDecrypt("SALT:not-base64", out plain));
        // Md5EncryptString gives the lowercase hex MD5 of the input, and the salted variant must
        // differ from it.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", service.Md5EncryptString("abc"));
        Assert.NotEqual(service.Md5EncryptString("abc"), service.Md5EncryptStringBySalt("abc"));
    }
}
