// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the base service that keeps add-on settings in a database table, each call in its own Umbraco scope.
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Scoping;

using uSync.Expansions.Core.Persistance;

namespace uSync.Expansions.Core.Services;

/// <summary>Base of an add-on service that keeps its models in a table (each call in its own scope).</summary>
public abstract class SyncBaseService<TModel, TDto>(
    ICoreScopeProvider scopeProvider,
    SyncReposistoryBase<TDto, TModel> repository,
    ILogger logger,
    CompleteManager completeManager,
    string appName,
    string version)
{
    protected readonly ICoreScopeProvider scopeProvider = scopeProvider;
    protected readonly ILogger _logger = logger;
    protected readonly CompleteManager _completeManager = completeManager;
    protected readonly string _appName = appName;
    protected readonly string _version = version;

    /// <summary>Every model in the table.</summary>
    public IEnumerable<TModel> GetAll()
    {
        using var scope = scopeProvider.CreateCoreScope(autoComplete: true);
        return repository.GetAll().ToList();
    }

    /// <summary>Saves the model (insert or update) and returns it.</summary>
    public TModel Save(TModel model)
    {
        using var scope = scopeProvider.CreateCoreScope(autoComplete: true);
        return repository.Save(model);
    }

    /// <summary>Deletes the row with the id.</summary>
    public void Delete(int id)
    {
        using var scope = scopeProvider.CreateCoreScope(autoComplete: true);
        repository.Delete(id);
    }
}
