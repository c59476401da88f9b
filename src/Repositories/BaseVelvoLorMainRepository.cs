/*
 * Base repository for entities in the AIVisionMain context. It passes its dependencies straight to
 * CacheRepository and gives both the memory cache and the distributed cache a two-day sliding
 * expiration.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.Repositories;

namespace BrabeRio.ApiAuthorization.Repositories
{
    public class BaseVelvoLorMainRepository<TEntity> : CacheRepository<TEntity, AIVisionMainDbContextLocator>, IBaseVelvoLorMainRepository<TEntity> where TEntity : class, IEntity<AIVisionMainDbContextLocator>, new()
    {
        public BaseVelvoLorMainRepository(IRepository<TEntity, AIVisionMainDbContextLocator> repository,
            IShardStrategy hashShardStrategy,
            IMemoryCache cache/*分片策略 1.根据imei2 ,2根据actionTime ,3根据memberNumber,4根据Xxx*/, IDistributedCache redisCache, string baseKey = "CacheRepository") : base(repository, hashShardStrategy, cache, redisCache, baseKey)
        {
            // These are set in the constructor body, so subclasses such as AppCacheRepository can
            // add or override expiration settings in their own constructors, which run afterwards.
            MemorySlidingExpiration = TimeSpan.FromDays(2);/*广告和版本使用滑动过期更新时间*/
            RedisSlidingExpiration = TimeSpan.FromDays(2);
        }
    }
}
