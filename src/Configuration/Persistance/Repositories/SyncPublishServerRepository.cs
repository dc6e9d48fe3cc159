using Microsoft.Extensions.Logging;

using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

using uSync.Expansions.Core.Persistance;
using uSync.Publisher.Configuration.Persistance.Mappings;

namespace uSync.Publisher.Configuration.Persistance.Repositories;

/// <summary>
/// Repository over the uSyncPublisherServerConfig table. Every DTO/model conversion goes through
/// SyncPublishServerMappings, which holds nested settings as JSON text.
/// </summary>
public class SyncPublishServerRepository : SyncReposistoryBase<SyncPublishServerDto, SyncPublishServer>
{
    public SyncPublishServerRepository(IScopeAccessor scopeAccessor, ILogger<SyncPublishServerRepository> logger)
        : base(scopeAccessor, logger, "uSyncPublisherServerConfig")
    { }

    protected override SyncPublishServerDto ConvertToDTO(SyncPublishServer model)
        => SyncPublishServerMappings.ToDto(model);

    protected override SyncPublishServer? ConvertToModel(SyncPublishServerDto dto)
        => SyncPublishServerMappings.ToModel(dto);



    /// <summary>
    ///  Get all the servers from the table.
    /// </summary>
    public IEnumerable<SyncPublishServer> GetAllServers()
    {
        var sql = GetBaseQuery(false);

        var dtos = Database.Fetch<SyncPublishServerDto>(sql);

        // ToModel always builds a new object, so the null-forgiving operator holds. Rows are
        // fetched eagerly; only the mapping runs when the result is enumerated.
        return dtos.Select(x => SyncPublishServerMappings.ToModel(x)!);
    }

    /// <summary>
    ///  Get a server from its key, we use the server Key when referencing them 
    ///  from items, as the key is unique across installations.
    /// </summary>
    public SyncPublishServer? GetByKey(Guid key)
    {
        var sql = GetBaseQuery(false)
            .Where<SyncPublishServerDto>(x => x.Key == key);

        var dto = Database.FirstOrDefault<SyncPublishServerDto>(sql);
        // No matching row gives null rather than an exception.
        if (dto == null) { return null; }

        return SyncPublishServerMappings.ToModel(dto);
    }

    /// <summary>
    ///  Get server by its alias.
    /// </summary>
    public SyncPublishServer? GetByAlias(string alias)
    {
        // If several rows shared an alias only the first would be returned. SaveServer looks up by
        // alias before inserting, so aliases stay unique.
        var sql = GetBaseQuery(false)
            .Where<SyncPublishServerDto>(x => x.Alias == alias);

        var dto = Database.FirstOrDefault<SyncPublishServerDto>(sql);
        if (dto == null) { return null; }

        return SyncPublishServerMappings.ToModel(dto);
    }

    /// <summary>
    ///  fetch a server by its url
    /// </summary>
    public SyncPublishServer? GetByUrl(string url)
    {
        var sql = GetBaseQuery(false)
            .Where<SyncPublishServerDto>(x => x.Url.InvariantEquals(url));

        var dto = Database.FirstOrDefault<SyncPublishServerDto>(sql);
        if (dto == null) { return null; }

        return SyncPublishServerMappings.ToModel(dto);
    }
}
