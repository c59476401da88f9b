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

    /// <summary>
    /// Soft-deleted rows are excluded.
    /// </summary>
    public async Task<IReadOnlyList<ChangePathInfoEntity>> GetAllPathsAsync()
    {
        var list = await _pathRepo.GetListAsync(x => x.IsDelete == false);
        // The result list is returned as it is when it is already read-only. Otherwise it is
        // copied into a new List.
        return list as IReadOnlyList<ChangePathInfoEntity> ?? new List<ChangePathInfoEntity>(list);
    }

    public async Task<IReadOnlyList<ChangeFieldInfoEntity>> GetAllFieldsAsync()
    {
        var list = await _fieldRepo.GetListAsync(x => x.IsDelete == false);
        return list as IReadOnlyList<ChangeFieldInfoEntity> ?? new List<ChangeFieldInfoEntity>(list);
    }
}
