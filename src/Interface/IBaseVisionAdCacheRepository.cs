namespace BrabeRio.ApiAuthorization.Interface
{
    /// <summary>
    /// Sharded cache repository; implemented on both the VisionAd and the VisionUser locators.
    /// </summary>
    public interface IBaseVisionAdCacheRepository<TEntity> where TEntity : class, new()
    {
    }
}
