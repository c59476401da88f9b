using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContextLocator
{
    /// <summary>
    /// 标记 AIVisionMainDbContext 基础类型
    /// </summary>
    public class AIVisionMainDbContextLocator : IDbContextLocator
    {
    }
}
