// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the background queue's service interfaces.
using uSync.BackOffice;
using uSync.Expansions.Core.Queue.Models;

namespace uSync.Expansions.Core.Queue.Services;

/// <summary>The background queue.</summary>
public interface ISyncQueueService
{
    void Enqueue(QueuedItem item);
}

/// <summary>The log of queued jobs.</summary>
public interface ISyncLogEntryService
{
    void AddAndQueue(QueuedItem item, LogEntrtyStatus status, bool queue);
}

/// <summary>The stored history of queued jobs.</summary>
public interface ISyncLogHistoryService
{
    void ClearQueuedActions(Guid id);

    void SaveQueuedActions(Guid id, IEnumerable<uSyncAction> actions);

    void SaveToHistory(Guid id, string fileName, string content);
}
