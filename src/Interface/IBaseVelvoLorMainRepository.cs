namespace BrabeRio.ApiAuthorization.Interface
{
    /// <summary>
    /// AI main database repository.
    /// </summary>
    public interface IBaseVelvoLorMainRepository<TEntity> where TEntity : class, new()
    {
    }
}
