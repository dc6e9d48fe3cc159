// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the background queue's items, log states and processing results.
namespace uSync.Expansions.Core.Queue.Models;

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
