/*
 * Serves app records looked up by package name or by numeric app id. Each getter passes a key
 * string and a query delegate to the inherited QueryActionToMemoryCache, and InvalidateAppInfo
 * removes the same key strings through ExecActionToMemoryCache.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.Core.Database;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.CSDataBase;

namespace BrabeRio.ApiAuthorization.Repositories
{
    public class AppCacheRepository : BaseVelvoLorMainRepository<AppEntity>, IScoped
    {
        public AppCacheRepository(
            IRepository<AppEntity, AIVisionMainDbContextLocator> repository, IShardStrategy hashShardStrategy,
            IMemoryCache cache,/*分片策略 1.根据imei2 ,2根据actionTime ,3根据memberNumber,4根据Xxx*/
            IDistributedCache redisCache, string baseKey = "AppCacheRepository") : base(repository,
            hashShardStrategy, cache, redisCache, baseKey)
        {
            // This runs after the BaseVelvoLorMainRepository constructor has set two-day sliding
            // expirations, so this class adds a 300-second absolute limit on top of them.
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(300);
        }

        /// <summary>
        /// 通过包名获取App详情
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public virtual AppEntity GetAppInfoByPackage(string package)
        {
            // A null package throws on ToString here, before any cache or database access.
            return QueryActionToMemoryCache(package.ToString(), session => session.Get(x => x.Package == package));
        }

        /// <summary>
        /// 通过AppId获取App详情
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public virtual AppEntity GetAppInfoByAppId(int appId)
        {
            return QueryActionToMemoryCache(appId.ToString(), session => session.Get(x => x.AppId == appId));
        }

        /// <summary>
        /// 删除缓存中的App缓存
        /// </summary>
        /// <param name="app"></param>
        public virtual void InvalidateAppInfo(AppEntity app)
        {
            // Zero or negative ids and blank package names are skipped. Each remaining value is
            // removed under the same string the matching getter used as its key.
            if (app.AppId > 0)
            {
                ExecActionToMemoryCache(app.AppId.ToString());
            }

            if (!string.IsNullOrWhiteSpace(app.Package))
            {
                ExecActionToMemoryCache(app.Package);
            }
        }
    }
}
