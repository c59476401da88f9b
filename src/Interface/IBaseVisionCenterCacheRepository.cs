using System.Linq.Expressions;

namespace BrabeRio.ApiAuthorization.Interface
{
    /// <summary>
    /// VisionCenter database cache repository.
    /// </summary>
    public interface IBaseVisionCenterCacheRepository<TEntity> where TEntity : class, new()
    {
        Task<TEntity?> GetAsync(Expression<Func<TEntity, bool>> predicate);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// Writes the row before it returns.
        /// </summary>
        TEntity InsertIgnoreNullValues(TEntity entity);
    }
}
