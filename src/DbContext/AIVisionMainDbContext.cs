using Microsoft.EntityFrameworkCore;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContext
{
    /// <summary>
    /// 数据上下文 - AIVisionMain库
    /// </summary>
    public class AIVisionMainDbContext : AppDbContext<AIVisionMainDbContext, AIVisionMainDbContextLocator>
    {
        /// <inheritdoc />
        public AIVisionMainDbContext(DbContextOptions<AIVisionMainDbContext> options) : base(options) { }
    }
}
