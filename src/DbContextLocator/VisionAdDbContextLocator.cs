/*
 * Memberless marker type binding VisionAd contexts and repositories through generic arguments.
 */
using BrabeRio.ApiAuthorization.DbContext;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.DbContextLocator
{
    public abstract class VisionAdDbContextLocator : IDbContextLocator
    {
    }
}
