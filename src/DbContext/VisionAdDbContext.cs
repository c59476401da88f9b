/*
 * Entity Framework Core context for VisionAd data, tied to its locator type and built only from
 * injected options.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContext
{
    public class VisionAdDbContext : AppDbContext<VisionAdDbContext, VisionAdDbContextLocator>
    {
        public VisionAdDbContext(DbContextOptions<VisionAdDbContext> options) : base(options)
        {
        }
    }
}
