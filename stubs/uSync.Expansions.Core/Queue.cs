// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the background queue's items and service interfaces.
using Umbraco.Cms.Core;

using uSync.BackOffice;
using uSync.Expansions.Core.Queue.Models;

namespace uSync.Expansions.Core.Queue.Models
{
    /// <summary>A job waiting in the background queue.</summary>
    public class QueuedItem
    {
        public Guid ReferenceKey { get; set; }
        public string Action { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Priority { get; set; }
        public DateTime Submitted { get; set; }
        public DateTime Scheduled { get; set; }
        public string? User { get; set; }
        public string Data { get; set; } = string.Empty;
        public bool Interactive { get; set; }
    }

    /// <summary>The state of a log entry of the queue.</summary>
    public enum LogEntrtyStatus
    {
        Queued,
        Scheduled,
    }

    /// <summary>What a queue processor answers for a queued item.</summary>
    public class QueueProcessingResult(string message)
    {
        public string Message { get; set; } = message;
        public bool Complete { get; set; }
        public bool Scheduled { get; set; }
        public DateTime ScheduledDate { get; set; }
        public SyncErrorView? Error { get; set; }
    }
}

namespace uSync.Expansions.Core.Queue.Processors
{
    /// <summary>Processes the queued items of one action.</summary>
    public interface ISyncQueueProcessor
    {
        string Name { get; }

        /// <summary>The <see cref="QueuedItem.Action"/> this processor handles.</summary>
        string Action { get; }

        Task<Attempt<QueueProcessingResult>> Process(QueuedItem item);
    }
}

namespace uSync.Expansions.Core.Queue.Services
{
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
}
