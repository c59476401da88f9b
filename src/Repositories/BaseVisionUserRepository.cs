/*
 * Base repository for entities in the VisionUser context, with five-hour sliding cache expiration
 * and sharded connection lookup. Its constructor installs DbConnectionFunc, which turns a shard
 * identity and a strategy type into a shard name. It then turns that name into a connection string
 * through ConfigurationHelper, always under ServiceConstString.DBCenterKey with "0" as the last
 * argument. GetMemberNumberShardNo supplies the shard name for the member-number strategy.
 */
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
    public class BaseVisionUserRepository<TEntity> : CacheRepository<TEntity, VisionUserContextLocator>, IBaseVisionAdCacheRepository<TEntity> where TEntity : class, IEntity<VisionUserContextLocator>, new()
    {
        public BaseVisionUserRepository(IRepository<TEntity, VisionUserContextLocator> repository,
            IShardStrategy hashShardStrategy,
            IMemoryCache cache/*分片策略 1.根据imei2 ,2根据actionTime ,3根据memberNumber,4根据Xxx*/, IDistributedCache redisCache, string baseKey = "CacheRepository") : base(repository, hashShardStrategy, cache, redisCache, baseKey)
        {
            MemorySlidingExpiration = TimeSpan.FromHours(5);
            RedisSlidingExpiration = TimeSpan.FromHours(5);

            // HashImei2 and MD5Hash2 both resolve through GetVisionAdImei2, HashDataBaseIndex
            // through GetVisionAdDataBaseByIndex, and HashYearDataBaseMemberNumber through
            // GetMemberNumberShardNo. Any other strategy value throws ArgumentOutOfRangeException.
            DbConnectionFunc = (shardStrategyIdentity, shardStrategyTypeEnum) =>
            {
                return shardStrategyTypeEnum switch
                {
                    ShardStrategyTypeEnum.HashImei2 => ConfigurationHelper.GetConnectionString(
                        HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity), ServiceConstString.DBCenterKey, "0"),
                    ShardStrategyTypeEnum.HashDataBaseIndex => ConfigurationHelper.GetConnectionString(
                        HashShardStrategy.GetVisionAdDataBaseByIndex(shardStrategyIdentity), ServiceConstString.DBCenterKey,
                        "0"),
                    ShardStrategyTypeEnum.MD5Hash2 => ConfigurationHelper.GetConnectionString(
                        HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity), ServiceConstString.DBCenterKey, "0"),
                    ShardStrategyTypeEnum.HashYearDataBaseMemberNumber => ConfigurationHelper.GetConnectionString(GetMemberNumberShardNo(shardStrategyIdentity), ServiceConstString.DBCenterKey,
                        "0"),
                    _ => throw new ArgumentOutOfRangeException(nameof(shardStrategyTypeEnum))
                };
            };
        }

        /// <summary>
        /// Returns the same shard name that the HashImei2 branch of DbConnectionFunc uses, for
        /// callers that need it without building a connection string.
        /// </summary>
        public string GetShardStrategyNoByImei2(string shardStrategyIdentity)
        {
            return HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity);
        }

        /// <summary>
        /// 获得本用户id所在的对应分片数据库编号。
        /// </summary>
        /// <param name="shardObject">必须为 long 类型</param>
        /// <returns></returns>
        public string GetMemberNumberShardNo(object shardObject)
        {
            // Convert.ToInt64 turns a null object into 0 and throws for values it cannot convert.
            // For example, 1234567 gives "vision_user_7" and null gives "vision_user_0". A value
            // of -13 gives "vision_user_-3", because the C# remainder keeps the sign.
            long userId = Convert.ToInt64(shardObject);
            return $"vision_user_{userId % 10}";
        }
    }
}
