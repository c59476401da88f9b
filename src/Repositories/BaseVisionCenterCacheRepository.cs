/*
 * Base repository for entities in the VisionCenter context, and it forwards its dependencies to
 * CacheRepository. ChangeMappingRepository depends on its interface to read path and field mapping
 * rows.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;

namespace BrabeRio.ApiAuthorization.Repositories
{
    /// <summary>
    /// VisionCenter 库的缓存仓储基类，
    /// 缓存时间为 5 小时，滑动过期。
    /// </summary>
    public class
        BaseVisionCenterCacheRepository<TEntity> : CacheRepository<TEntity, VisionCenterDbContextLocator>
        , IBaseVisionCenterCacheRepository<TEntity>
        where TEntity : class, IEntity<VisionCenterDbContextLocator>, new()
    {
        /// <summary>
        /// The default baseKey "CacheRepository" is the same default that
        /// BaseVelvoLorMainRepository and BaseVisionUserRepository use. Callers can pass another
        /// value.
        /// </summary>
        public BaseVisionCenterCacheRepository(IRepository<TEntity, VisionCenterDbContextLocator> repository,
            IShardStrategy hashShardStrategy, IMemoryCache cache, IDistributedCache redisCache,
            string baseKey = "CacheRepository")
            : base(repository, hashShardStrategy, cache, redisCache, baseKey)
        {
            MemorySlidingExpiration = TimeSpan.FromHours(5);
            RedisSlidingExpiration = TimeSpan.FromHours(5);
        }
    }
}
