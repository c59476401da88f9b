using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContextLocator
{
    /// <summary>
    /// 标记 VisionUserContext 基础类型（分表库）
    /// </summary>
    public abstract class VisionUserContextLocator : IDbContextLocator
    {
    }
}
