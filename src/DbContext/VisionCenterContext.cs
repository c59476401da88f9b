using Microsoft.EntityFrameworkCore;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContext
{
    /// <summary>
    /// 数据上下文 - VisionCenter库
    /// 用于 ChangePathInfoEntity（皮肤路径映射）
    /// </summary>
    public class VisionCenterContext : AppDbContext<VisionCenterContext, VisionCenterDbContextLocator>
    {
        /// <inheritdoc />
        public VisionCenterContext(DbContextOptions<VisionCenterContext> options) : base(options) { }
    }
}
