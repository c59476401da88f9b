// Stand-in for the maker's BrabeRio.CSRedis providers (not served by any registry):
// string keys with expiry, kept in the host's IDistributedCache.
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using TelvodexFramework.Redis.Provider;

namespace TelvodexFramework.Redis.Provider
{
    public enum When
    {
        Always
    }
}

namespace BrabeRio.CSRedis.Interface
{
    public interface IRedisProviderFactory
    {
        IStringProvider CreateStringProvider();

        IKeyProvider CreateKeyProvider();
    }

    public interface IStringProvider
    {
        bool StringSet(string key, string value, TimeSpan? expiry, When when);

        string? StringGet(string key);
    }

    public interface IKeyProvider
    {
        bool KeyExists(string key);

        bool KeyExpire(string key, TimeSpan expiry);
    }

    /// <summary>
    /// Unlike Redis, this stub keeps keys in the host's IDistributedCache, which Program registers
    /// in memory, so no other process sees them.
    /// </summary>
    public class RedisProviderFactory(IDistributedCache cache) : IRedisProviderFactory, IStringProvider, IKeyProvider
    {
        public IStringProvider CreateStringProvider() => this;

        public IKeyProvider CreateKeyProvider() => this;

        public bool StringSet(string key, string value, TimeSpan? expiry, When when)
        {
            cache.Set(key, Encoding.UTF8.GetBytes(value), new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiry });
            return true;
        }

        public string? StringGet(string key)
        {
            var value = cache.Get(key);
            return value == null ? null : Encoding.UTF8.GetString(value);
        }

        public bool KeyExists(string key) => cache.Get(key) != null;

        public bool KeyExpire(string key, TimeSpan expiry)
        {
            var value = StringGet(key);
            return value != null && StringSet(key, value, expiry, When.Always);
        }
    }
}
