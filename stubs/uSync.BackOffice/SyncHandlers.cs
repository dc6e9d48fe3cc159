// Stand-in for uSync.BackOffice (uSync's back-office library): the handler contract, handler factory and handler options that the publisher calls.
using System.Xml.Linq;

using uSync.BackOffice.Configuration;

namespace uSync.BackOffice.SyncHandlers;

/// <summary>A uSync handler: imports, exports and reports one kind of item.</summary>
public interface ISyncHandler
{
    HandlerSettings DefaultConfig { get; }

    Task<IEnumerable<uSyncAction>> ReportElementAsync(XElement node, string filename, HandlerSettings settings, uSyncImportOptions options);
}

/// <summary>Which handlers to pick (by handler set).</summary>
public class SyncHandlerOptions
{
    public string Set { get; set; } = string.Empty;
}

/// <summary>Finds the handlers of the site.</summary>
public class SyncHandlerFactory
{
    public ISyncHandler? GetValidHandlerByEntityType(string entityType, SyncHandlerOptions options)
        => throw new NotImplementedException("issue 5");
}
