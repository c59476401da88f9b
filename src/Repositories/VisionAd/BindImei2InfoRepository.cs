/*
 * Data access for Imei2 binding records kept in sharded databases. Each method routes through
 * ExecuteByShardStrategyDBIdentity, using the Imei2 as the shard key under the MD5Hash2 strategy.
 * A record is therefore found only when it is queried with the same Imei2 it was stored under.
 * Add, Get and Check reject a null or empty Imei2 before any database call. Get and Check also
 * filter by appId, so the same Imei2 can be bound separately for different apps.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using System.Linq.Expressions;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Entities.VisionAD;
using BrabeRio.Core.Database;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.BaseEntities;

namespace BrabeRio.ApiAuthorization.Repositories.VisionAd
{
    /// <summary>
    /// 绑定的Imei2信息
    /// </summary>
    public class BindImei2InfoRepository : BaseVisionUserRepository<BindImei2InfoEntity>, IScoped
    {
        /// <summary>
        /// Passes everything to the base class and, unlike UserInfoRepository, sets no sliding
        /// expirations or DbConnectionFunc, so whatever the base class defines applies.
        /// </summary>
        public BindImei2InfoRepository(IRepository<BindImei2InfoEntity, VisionUserContextLocator> repository,
            IShardStrategy hashShardStrategy,
            IMemoryCache cache,
            IDistributedCache redisCache,
            string baseKey = "CacheRepository") : base(repository,
               hashShardStrategy,
               cache,
               redisCache,
               baseKey)
        {

        }

        /// <summary>
        /// 添加绑定的Imei2信息
        /// </summary>
        /// <returns></returns>
        public Task<BindImei2InfoEntity> AddBindImei2Info(BindImei2InfoEntity bindImei2Info)
        {
            if (string.IsNullOrEmpty(bindImei2Info.Imei2))
            {
                // A null or empty Imei2 would give no shard key, so it is rejected before routing.
                throw new InvalidParameterException("Imei2");
            }
            return this.ExecuteByShardStrategyDBIdentity(bindImei2Info.Imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
              return  await session.InsertAsync(bindImei2Info);
            });
        }

        /// <summary>
        /// 获取绑定的Imei2信息
        /// </summary>
        /// <returns></returns>
        public Task<BindImei2InfoEntity?> GetBindImei2InfoByImei2(string imei2, int appId)
        {
            if (string.IsNullOrEmpty(imei2))
            {
                throw new InvalidParameterException("Imei2");
            }
            return this.ExecuteByShardStrategyDBIdentity(imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                // Returns null when no row matches both imei2 and appId.
                return await session.GetAsync(x => x.Imei2 == imei2 && x.AppId == appId);
            });
        }

        /// <summary>
        /// 检查是否存在绑定的Imei2信息
        /// </summary>
        /// <returns></returns>
        public Task<bool> CheckIsExitImei2InfoByImei2(string imei2, int appId)
        {
            if (string.IsNullOrEmpty(imei2))
            {
                throw new InvalidParameterException("Imei2");
            }
            return this.ExecuteByShardStrategyDBIdentity(imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                // Checks existence without loading the entity; the result is false when the Imei2
                // is bound only under a different appId.
                return await session.IsExistsAsync(x => x.Imei2 == imei2 && x.AppId == appId);
            });
        }

        public Task<int> UpdateAsync(BindImei2InfoEntity bindImei2Info)
        {
            // Unlike the other methods, this one does not validate Imei2. The shard is chosen from
            // the entity's current Imei2, so it must be the value the record was stored under.
            return this.ExecuteByShardStrategyDBIdentity(bindImei2Info.Imei2, ShardStrategyTypeEnum.MD5Hash2, async session =>
            {
                return await session.UpdateAsync(bindImei2Info);
            });
        }

    }
}
