// Stand-in for uSync.BackOffice (uSync's back-office library): the action result, callbacks and export notification that the publisher calls.
using Umbraco.Cms.Core.Notifications;

using uSync.BackOffice.Models;
using uSync.Core;

namespace uSync.BackOffice;

/// <summary>What happened (or would happen) to one item in an import, export or report.</summary>
public class uSyncAction
{
    public Guid Key { get; set; }
    public string? Name { get; set; }
    public string? ItemType { get; set; }
    public ChangeType Change { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>Helpers for lists of actions.</summary>
public static class uSyncActionExtensions
{
    /// <summary>Number of actions that are a change (anything but NoChange).</summary>
    public static int CountChanges(this IEnumerable<uSyncAction> actions)
        => actions.Count(x => x.Change != ChangeType.NoChange);
}

/// <summary>Progress callbacks passed down to long running work.</summary>
public class uSyncCallbacks(Action<SyncProgressSummary>? callback, Action<string, int, int>? update)
{
    public Action<SyncProgressSummary>? Callback { get; } = callback;
    public Action<string, int, int>? Update { get; } = update;
}

/// <summary>Published before an item is exported; a handler may cancel the export.</summary>
public class uSyncExportingItemNotification<TObject>(TObject item) : ICancelableNotification
{
    public TObject Item { get; } = item;
    public bool Cancel { get; set; }
}

/// <summary>Options for an import or report.</summary>
public class uSyncImportOptions
{
}
