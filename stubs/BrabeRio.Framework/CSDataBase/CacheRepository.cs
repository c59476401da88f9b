// Stand-in for the maker's BrabeRio.CSDataBase cache repository (not served by any registry):
// reads through IMemoryCache, and runs actions on the shard database that DbConnectionFunc names.
using System.Linq.Expressions;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.BaseEntities;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;

namespace BrabeRio.CSDataBase.Repositories
{
    public class CacheRepository<TEntity, TLocator> where TEntity : class, IEntity<TLocator>, new() where TLocator : IDbContextLocator
    {
        private readonly IRepository<TEntity, TLocator> _repository;
        private readonly IMemoryCache _cache;
        private readonly string _baseKey;

        /// <summary>The shard session of the running ExecuteByShardStrategyDBIdentity, if any.</summary>
        private IRepository<TEntity, TLocator>? _session;

        public CacheRepository(IRepository<TEntity, TLocator> repository, IShardStrategy hashShardStrategy,
            IMemoryCache cache, IDistributedCache redisCache, string baseKey)
        {
            _repository = repository;
            HashShardStrategy = hashShardStrategy;
            _cache = cache;
            _baseKey = baseKey;
        }

        public IShardStrategy HashShardStrategy { get; }

        /// <summary>(shard identity, strategy) → connection string of the shard database.</summary>
        public Func<object, ShardStrategyTypeEnum, string>? DbConnectionFunc { get; set; }

        public TimeSpan? MemorySlidingExpiration { get; set; }

        public TimeSpan? RedisSlidingExpiration { get; set; }

        public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }

        private IRepository<TEntity, TLocator> Session => _session ?? _repository;

        public Task<TEntity?> GetAsync(Expression<Func<TEntity, bool>> predicate) => Session.GetAsync(predicate);

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => Session.GetListAsync(predicate);

        /// <summary>Inserts at once: the row is written when this returns.</summary>
        public TEntity InsertIgnoreNullValues(TEntity entity) => Session.Insert(entity);

        public TResult QueryActionToMemoryCache<TResult>(string key, Func<IRepository<TEntity, TLocator>, TResult> query)
        {
            if (_cache.TryGetValue(CacheKey(key), out TResult? cached))
            {
                return cached!;
            }

            return Remember(key, query(Session));
        }

        public async Task<TResult> ExecActionToMemoryCache<TResult>(string key, Func<IRepository<TEntity, TLocator>, Task<TResult>> query)
        {
            if (_cache.TryGetValue(CacheKey(key), out TResult? cached))
            {
                return cached!;
            }

            return Remember(key, await query(Session));
        }

        /// <summary>Removes the cached entry.</summary>
        public void ExecActionToMemoryCache(string key) => _cache.Remove(CacheKey(key));

        public async Task<TResult> ExecuteByShardStrategyDBIdentity<TResult>(object shardStrategyIdentity,
            ShardStrategyTypeEnum shardStrategyType, Func<IRepository<TEntity, TLocator>, Task<TResult>> action)
        {
            var session = _repository.Change(DbConnectionFunc!(shardStrategyIdentity, shardStrategyType));
            var outer = _session;
            _session = session;
            try
            {
                return await action(session);
            }
            finally
            {
                _session = outer;
                (session as IDisposable)?.Dispose();
            }
        }

        private string CacheKey(string key) => _baseKey + ":" + key;

        private TResult Remember<TResult>(string key, TResult value)
        {
            if (value != null)
            {
                _cache.Set(CacheKey(key), value, new MemoryCacheEntryOptions
                {
                    SlidingExpiration = MemorySlidingExpiration,
                    AbsoluteExpirationRelativeToNow = AbsoluteExpirationRelativeToNow
                });
            }

            return value;
        }
    }
}
