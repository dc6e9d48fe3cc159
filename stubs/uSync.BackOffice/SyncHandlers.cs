// Stand-in for uSync.BackOffice (uSync's back-office library): the handler contract, handler factory and handler options that the publisher calls.
using System.Xml.Linq;

using Microsoft.Extensions.Options;

using uSync.BackOffice.Configuration;

namespace uSync.BackOffice.SyncHandlers;

/// <summary>A uSync handler: exports, reports and imports one kind of item as XML files in its folder.</summary>
public interface ISyncHandler
{
    /// <summary>The handler's name (what a handler set's DisabledHandlers lists).</summary>
    string Alias { get; }

    /// <summary>The UDI entity type of the items (document, media, dictionary-item).</summary>
    string EntityType { get; }

    /// <summary>The folder of a pack the handler's files go in.</summary>
    string Folder { get; }

    HandlerSettings DefaultConfig { get; }

    /// <summary>Writes the item to {folder}/{Folder}/{key}.config; null when the item is not on the site.</summary>
    Task<XElement?> ExportAsync(Guid key, string folder, HandlerSettings settings);

    Task<IEnumerable<uSyncAction>> ReportElementAsync(XElement node, string filename, HandlerSettings settings, uSyncImportOptions options);

    Task<IEnumerable<uSyncAction>> ImportElementAsync(XElement node, string filename, HandlerSettings settings, uSyncImportOptions options);
}

/// <summary>Which handlers to pick (by handler set).</summary>
public class SyncHandlerOptions
{
    public string Set { get; set; } = string.Empty;
}

/// <summary>Finds the handlers of the site (in the order they were registered), leaving out those a set disables.</summary>
public class SyncHandlerFactory(IEnumerable<ISyncHandler> handlers, IOptionsMonitor<uSyncHandlerSetSettings> setSettings)
{
    /// <summary>The enabled handlers of a set, each with the set's handler defaults as its DefaultConfig.</summary>
    public IList<ISyncHandler> GetValidHandlers(SyncHandlerOptions options)
    {
        var set = setSettings.Get(options.Set);
        return handlers
            .Where(x => !set.DisabledHandlers.Contains(x.Alias, StringComparer.OrdinalIgnoreCase))
            .Select(x => x is SyncHandlerBase handler ? handler.ForSet(set) : x)
            .ToList();
    }

    public ISyncHandler? GetValidHandlerByEntityType(string entityType, SyncHandlerOptions options)
        => GetValidHandlers(options).FirstOrDefault(x => x.EntityType.Equals(entityType, StringComparison.OrdinalIgnoreCase));
}
