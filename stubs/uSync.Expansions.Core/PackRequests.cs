// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the pack engine's request and response.
using uSync.BackOffice;
using uSync.Core.Sync;

namespace uSync.Expansions.Core;

/// <summary>A request to the pack engine: the items, the folder the pack lives in and the page being worked on.</summary>
public class SyncPackRequest
{
    public Guid Id { get; set; }
    public string Folder { get; set; } = string.Empty;
    public string HandlerSet { get; set; } = string.Empty;
    public string HandlerGroup { get; set; } = string.Empty;
    public string HandlerFolder { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public IEnumerable<SyncItem> Items { get; set; } = [];
    public SyncPackOptions Options { get; set; } = new();
    public SyncPackAttributes Attributes { get; set; } = new();
    public uSyncCallbacks? Callbacks { get; set; }
}

/// <summary>What the pack engine answers for a request.</summary>
public class SyncPackResponse
{
    public Guid Id { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>The items, when the call worked them out (null otherwise, so the pipeline keeps its items).</summary>
    public IEnumerable<SyncItem>? Items { get; set; }
    public IList<uSyncAction> Actions { get; set; } = [];
    public string NextFolder { get; set; } = string.Empty;
    public bool ResetPaging { get; set; }
    public bool AllPagesProcessed { get; set; }
    public int Total { get; set; }
    public Dictionary<string, object?> AdditionalData { get; set; } = [];
}
