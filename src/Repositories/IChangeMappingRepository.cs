/*
 * Declares an asynchronous contract that returns every change path entity and every change field
 * entity as read-only lists.
 */
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.Core.DependencyInjection;

namespace BrabeRio.ApiAuthorization.Repositories;

public interface IChangeMappingRepository : IScoped
{
    Task<IReadOnlyList<ChangePathInfoEntity>> GetAllPathsAsync();
    Task<IReadOnlyList<ChangeFieldInfoEntity>> GetAllFieldsAsync();
}
