// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the base repository that keeps add-on settings in a database table through the ambient Umbraco scope and NPoco.
using Microsoft.Extensions.Logging;

using NPoco;

using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace uSync.Expansions.Core.Persistance;

/// <summary>Reads and writes one table through the ambient Umbraco scope (callers create the scope).</summary>
public abstract class SyncReposistoryBase<TDto, TModel>(IScopeAccessor scopeAccessor, ILogger logger, string tableName)
{
    protected readonly ILogger _logger = logger;
    protected readonly string _tableName = tableName;

    /// <summary>The database of the ambient scope.</summary>
    protected IUmbracoDatabase Database
        => scopeAccessor.AmbientScope?.Database
            ?? throw new InvalidOperationException($"No ambient scope to reach table {_tableName}");

    protected Sql<ISqlContext> Sql() => Database.SqlContext.Sql();

    /// <summary>SELECT * (or COUNT) FROM the table.</summary>
    protected virtual Sql<ISqlContext> GetBaseQuery(bool isCount)
        => isCount
            ? Sql().SelectCount().From<TDto>()
            : Sql().Select<TDto>().From<TDto>();

    protected abstract TDto ConvertToDTO(TModel model);

    protected abstract TModel? ConvertToModel(TDto dto);

    /// <summary>Every row of the table.</summary>
    public IEnumerable<TModel> GetAll()
        => Database.Fetch<TDto>(GetBaseQuery(false))
            .Select(ConvertToModel)
            .Where(x => x is not null)
            .Select(x => x!);

    /// <summary>Inserts the model when its id is 0, updates it otherwise; returns it as stored (with its id).</summary>
    public TModel Save(TModel model)
    {
        var dto = ConvertToDTO(model);
        Database.Save(dto);
        return ConvertToModel(dto) ?? model;
    }

    /// <summary>Deletes the row with the id.</summary>
    public void Delete(int id) => Database.Delete<TDto>(id);
}
