/*
 * Converts the framework's When value to StackExchange.Redis.When: Exists and NotExists map to
 * their namesakes, and any other value, including undefined ones, becomes Always.
 */
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Allevik.Framework.Redis
{
    internal static class WhenEnumExtension
    {
        public static StackExchange.Redis.When ToWhen(this When @when)
        {
            switch (@when)
            {
                case When.Exists:
                    return StackExchange.Redis.When.Exists;
                case When.NotExists:
                    return StackExchange.Redis.When.NotExists;
                default:
                    return StackExchange.Redis.When.Always;
            }
        }
    }
}
