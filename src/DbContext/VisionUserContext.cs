using Microsoft.EntityFrameworkCore;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities.VisionUser;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContext
{
    /// <summary>
    /// VisionUser数据库上下文（分表库）
    /// </summary>
    public class VisionUserContext : AppDbContext<VisionUserContext, VisionUserContextLocator>
    {
        /// <inheritdoc />
        public VisionUserContext(DbContextOptions<VisionUserContext> options) : base(options) { }
    }
}
