/*
 * Reads every change-path row and change-field row not flagged IsDelete through two VisionCenter
 * cache repositories and returns them as read-only lists. It holds no state beyond those two
 * injected repositories.
 */
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.Core.DependencyInjection;

namespace BrabeRio.ApiAuthorization.Repositories;

public class ChangeMappingRepository : IChangeMappingRepository, IScoped
{
    private readonly IBaseVisionCenterCacheRepository<ChangePathInfoEntity> _pathRepo;
    private readonly IBaseVisionCenterCacheRepository<ChangeFieldInfoEntity> _fieldRepo;

    public ChangeMappingRepository(
        IBaseVisionCenterCacheRepository<ChangePathInfoEntity> pathRepo,
        IBaseVisionCenterCacheRepository<ChangeFieldInfoEntity> fieldRepo)
    {
        _pathRepo = pathRepo;
        _fieldRepo = fieldRepo;
    }

    public async Task<IReadOnlyList<ChangePathInfoEntity>> GetAllPathsAsync()
    {
        // The IsDelete filter is part of the predicate handed to GetListAsync, so flagged rows
        // never reach callers.
        return await _pathRepo.GetListAsync(x => x.IsDelete == false);
    }

    public async Task<IReadOnlyList<ChangeFieldInfoEntity>> GetAllFieldsAsync()
    {
        return await _fieldRepo.GetListAsync(x => x.IsDelete == false);
    }
}
