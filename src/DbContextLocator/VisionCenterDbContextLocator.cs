using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContextLocator
{
    /// <summary>
    /// 标记 VisionCenterDbContext 基础类型
    /// </summary>
    public abstract class VisionCenterDbContextLocator : IDbContextLocator
    {
    }
}
