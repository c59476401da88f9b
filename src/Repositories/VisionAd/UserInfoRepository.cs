/*
 * Reads and writes user info rows in databases sharded by Imei2. The constructor sets five-minute
 * sliding expirations for the memory and Redis caches. It also installs GetShardConnectionString,
 * which maps the MD5Hash2 strategy to a MySQL connection string for the Imei2's shard. Queries
 * filter by appId and skip rows with IsDelete set. GetUserInfoByImei2 also goes through the memory
 * cache, keyed by imei2 and appId.
 */
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Entities.VisionUser;
using BrabeRio.Core.Database;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.Log.Manager;


namespace BrabeRio.ApiAuthorization.Repositories.VisionAd
{
    public class UserInfoRepository : BaseVisionUserRepository<UserInfoEntity>, IScoped
    {
        public UserInfoRepository(IRepository<UserInfoEntity, VisionUserContextLocator> repository,
        IShardStrategy hashShardStrategy,
        IMemoryCache cache,
        IDistributedCache redisCache,
        string baseKey = "CacheRepository") : base(repository,
           hashShardStrategy,
           cache,
           redisCache,
           baseKey)
        {
            this.MemorySlidingExpiration = TimeSpan.FromMinutes(5);
            this.RedisSlidingExpiration = TimeSpan.FromMinutes(5);
            // Each sharded call from this repository obtains its connection string through this
            // resolver.
            this.DbConnectionFunc = GetShardConnectionString;
        }

        /// <summary>
        /// Only MD5Hash2 is supported; any other strategy throws ArgumentOutOfRangeException
        /// instead of guessing a connection.
        /// </summary>
        private string GetShardConnectionString(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum)
        {
            if (shardStrategyTypeEnum == ShardStrategyTypeEnum.MD5Hash2)
            {
                return ConfigBase.ConfigurationHelper.GetConnectionString(this.HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity), "mysql", "0");
            }
            throw new ArgumentOutOfRangeException(nameof(shardStrategyTypeEnum));
        }

        /// <summary>
        /// 判断是否已经存在
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsExistByImei2Async(string imei2, int appId)
        {
            return this.ExecuteByShardStrategyDBIdentity(imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                // Soft-deleted rows count as absent, so a deleted user can be added again.
                return await session.IsExistsAsync(x => x.Imei2 == imei2 && x.AppId == appId && x.IsDelete == false);
            });
        }

        public Task<UserInfoEntity> AddUserInfo(UserInfoEntity userInfo)
        {
            // No Imei2 check here, unlike BindImei2InfoRepository, so the value is passed straight
            // to shard routing.
            return this.ExecuteByShardStrategyDBIdentity(userInfo.Imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                return await session.InsertAsync(userInfo);
            });
        }


        public Task<UserInfoEntity?> GetUserInfoByImei2(string imei2, int appId)
        {
            return this.ExecuteByShardStrategyDBIdentity(imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                // Cache key example: imei2 "abc" and appId 7 give "GetUserInfoByImei2abc_7".
                // AddUserInfo does not clear this key.
                return await ExecActionToMemoryCache("GetUserInfoByImei2" + imei2 + "_" + appId.ToString(), async query =>
                {
                    return await query.GetAsync(x => x.Imei2 == imei2 && x.AppId == appId && x.IsDelete == false);
                });
            });
        }



    }
}
