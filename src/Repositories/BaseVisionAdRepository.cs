/*
 * Cached, sharded repository for VisionAd entities. It passes its dependencies to CacheRepository,
 * sets a five-hour sliding expiry on both caches, and installs a delegate that turns a shard
 * identity and strategy type into a shard name, then into a connection string under the DB center
 * key.
 */
#nullable disable
using System;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.ConfigBase;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;

namespace BrabeRio.ApiAuthorization.Repositories
{
    public class BaseVisionAdRepository<TEntity> : CacheRepository<TEntity, VisionAdDbContextLocator>,
        IBaseVisionAdCacheRepository<TEntity> where TEntity : class, IEntity<VisionAdDbContextLocator>, new()
    {
        public BaseVisionAdRepository(IRepository<TEntity, VisionAdDbContextLocator> repository,
            IShardStrategy hashShardStrategy, IMemoryCache cache, IDistributedCache redisCache,
            string baseKey = "CacheRepository") :
            base(repository, hashShardStrategy, cache, redisCache, baseKey)
        {
            MemorySlidingExpiration = TimeSpan.FromHours(5);
            RedisSlidingExpiration = TimeSpan.FromHours(5);

            // Picks the shard name by strategy type and then resolves its connection string. Any
            // other enum value throws ArgumentOutOfRangeException rather than falling back to a
            // default shard.
            DbConnectionFunc = (shardStrategyIdentity, shardStrategyTypeEnum) =>
            {
                return shardStrategyTypeEnum switch
                {
                    ShardStrategyTypeEnum.ImeiTwoMod => ConfigurationHelper.GetConnectionString(
                        HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity),
                        ServiceConstString.DBCenterKey, "0"),
                    ShardStrategyTypeEnum.DbIndexMod => ConfigurationHelper.GetConnectionString(
                        HashShardStrategy.GetVisionAdDataBaseByIndex(shardStrategyIdentity),
                        ServiceConstString.DBCenterKey, "0"),
                    ShardStrategyTypeEnum.MemberNumberMod => ConfigurationHelper.GetConnectionString(
                        GetMemberNumberShardNo(shardStrategyIdentity),
                        ServiceConstString.DBCenterKey, "0"),
                    _ => throw new ArgumentOutOfRangeException(nameof(shardStrategyTypeEnum))
                };
            };
        }

        /// <summary>
        /// Uses the same mapping as the ImeiTwoMod branch, so callers get the shard name that
        /// branch connects to.
        /// </summary>
        public string GetShardStrategyNoByImei2(string shardStrategyIdentity)
        {
            return HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity);
        }

        /// <summary>
        /// Keeps the remainder mod 10, so 12345 gives "vision_ad_5" and null converts to 0, giving
        /// "vision_ad_0". A negative value like -7 gives "vision_ad_-7", and non-numeric strings
        /// throw.
        /// </summary>
        public string GetMemberNumberShardNo(object shardObject)
        {
            return $"vision_ad_{Convert.ToInt64(shardObject) % 10}";
        }
    }
}
