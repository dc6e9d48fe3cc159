using System.Text.Json.Serialization;

using uSync.BackOffice;
using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;

namespace uSync.Publisher.Models;

/// <summary>
///  A request to the publish service: the items, the options and the page being worked on.
/// </summary>
public class SyncPublishRequest
{
    /// <summary>
    /// The parameterless constructor lets serializers build the request; Id stays Guid.Empty until
    /// it is set.
    /// </summary>
    public SyncPublishRequest() { }

    public SyncPublishRequest(Guid id) => Id = id;

    public Guid Id { get; set; }
    public Guid RequestId { get; set; }
    public string? Server { get; set; }
    public PublishMode Mode { get; set; }
    public IEnumerable<SyncItem> Items { get; set; } = [];
    public SyncPackOptions Options { get; set; } = new();
    public SyncPackAttributes Attributes { get; set; } = new();
    public Dictionary<string, object> AdditionalData { get; set; } = [];
    /// <summary>
    /// PageNumber is zero-based. With PageSize 50 and 120 items, page 2 covers items 100 to 149,
    /// and (2+1)*50 = 150 &gt;= 120 completes paging. ExpectedPageCount gives ceil(120/50) = 3.
    /// </summary>
    public int PageNumber { get; set; }
    /// <summary>
    /// A size of zero or less is treated as a single page by IsPagingComplete and
    /// ExpectedPageCount.
    /// </summary>
    public int PageSize { get; set; } = uSyncPublisher.DefaultPageSize;
    public string HandlerFolder { get; set; } = string.Empty;
    public string HandlerSet { get; set; } = uSyncPublisher.PublisherHandlerSet;
    public string HandlerGroup { get; set; } = uSyncPublisher.PublisherHandlerGroup;
    public bool IsBackgroundRequest { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string? SiteAssemblyName { get; set; }

    /// <summary>
    ///  progress callbacks (local only, never sent).
    /// </summary>
    [JsonIgnore]
    public uSyncCallbacks? Callbacks { get; set; }
}

/// <summary>
///  A publish request for one step of one action of a publisher.
/// </summary>
public class PublisherActionRequest : SyncPublishRequest
{
    public PublisherActionRequest() { }

    public PublisherActionRequest(Guid id) : base(id) { }

    public string ActionAlias { get; set; } = string.Empty;
    public int StepIndex { get; set; }
}

/// <summary>
///  A publisher request that carries a list of values (media keys, file names).
/// </summary>
public class PublisherActionListRequest<TItem> : PublisherActionRequest
{
    public PublisherActionListRequest() { }

    /// <summary>
    /// This copies references. Items, Options, Attributes, AdditionalData and Callbacks are shared
    /// with the source request, so changes through either one are seen by both. A property added to
    /// the base types has to be added here too, or it is lost.
    /// </summary>
    public PublisherActionListRequest(PublisherActionRequest request)
    {
        Id = request.Id;
        RequestId = request.RequestId;
        Server = request.Server;
        Mode = request.Mode;
        Items = request.Items;
        Options = request.Options;
        Attributes = request.Attributes;
        AdditionalData = request.AdditionalData;
        PageNumber = request.PageNumber;
        PageSize = request.PageSize;
        HandlerFolder = request.HandlerFolder;
        HandlerSet = request.HandlerSet;
        HandlerGroup = request.HandlerGroup;
        IsBackgroundRequest = request.IsBackgroundRequest;
        ClientId = request.ClientId;
        User = request.User;
        SiteAssemblyName = request.SiteAssemblyName;
        Callbacks = request.Callbacks;
        ActionAlias = request.ActionAlias;
        StepIndex = request.StepIndex;
    }

    /// <summary>
    /// Values is not copied from the source request; it always starts empty here.
    /// </summary>
    public List<TItem> Values { get; set; } = [];
}

/// <summary>
///  What the publish service answers for a request.
/// </summary>
public class SyncPublishResponse
{
    public SyncPublishResponse() { }

    public SyncPublishResponse(Guid id, bool success = true)
    {
        Id = id;
        Success = success;
    }

    public Guid Id { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    ///  the items a step worked out (null when the step does not change the list)
    /// </summary>
    public IEnumerable<SyncItem>? Items { get; set; }
    /// <summary>
    /// Unlike PublisherActionResult.Actions, this starts as an empty list, not null.
    /// </summary>
    public IList<uSyncAction> Actions { get; set; } = [];
    public string NextFolder { get; set; } = string.Empty;
    public bool ResetPaging { get; set; }
    public bool AllPagesProcessed { get; set; }
    public int Total { get; set; }
    public Dictionary<string, object?> AdditionalData { get; set; } = [];
}

/// <summary>
///  The result of one step of a publisher action.
/// </summary>
public class PublisherActionResult
{
    public PublisherActionResult() { }

    /// <summary>
    /// ToActionResult passes AllPagesProcessed into both actionComplete and allPagesProcessed, so
    /// an action only completes once its last page is done.
    /// </summary>
    public PublisherActionResult(Guid id, bool success = true, bool actionComplete = false,
        bool resetPaging = false, bool allPagesProcessed = false, string nextFolder = "", bool receiveSupported = false)
    {
        Id = id;
        Success = success;
        ActionComplete = actionComplete;
        ResetPaging = resetPaging;
        AllPagesProcessed = allPagesProcessed;
        NextFolder = nextFolder;
        ReceiveSupported = receiveSupported;
    }

    public Guid Id { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool ActionComplete { get; set; }
    public bool ProcessComplete { get; set; }
    public bool ResetPaging { get; set; }
    public bool AllPagesProcessed { get; set; }
    public bool ReceiveSupported { get; set; }
    public string NextAction { get; set; } = string.Empty;
    public string NextFolder { get; set; } = string.Empty;
    public int NextPage { get; set; }
    public int StepIndex { get; set; }
    public bool NextStepIsFirstRemote { get; set; }
    public bool ResetActions { get; set; }

    /// <summary>
    ///  the items a step worked out (null when the step does not change the list)
    /// </summary>
    public IEnumerable<SyncItem>? Items { get; set; }
    /// <summary>
    /// May be null, unlike SyncPublishResponse.Actions, so readers must check before enumerating.
    /// </summary>
    public IList<uSyncAction>? Actions { get; set; }
    public SyncStepsProgress? Progress { get; set; }
    public SyncErrorView? Error { get; set; }
    public Dictionary<string, object?> AdditionalData { get; set; } = [];
}

/// <summary>
///  An action of a publisher (config, report, push …) as the back office shows it.
/// </summary>
public class PublisherAction
{
    /// <summary>
    /// View defaults to empty when the action has no view of its own.
    /// </summary>
    public PublisherAction(string alias, string name, string view = "")
    {
        Alias = alias;
        Name = name;
        View = view;
    }

    public string Alias { get; set; }
    public string Name { get; set; }
    public string View { get; set; }
    public bool Enabled { get; set; } = true;
    public bool UnboxView { get; set; }
    public bool IsReportAction { get; set; }
    public Dictionary<string, object> ActionOptions { get; set; } = [];
    public List<SyncPublisherStep> Steps { get; set; } = [];
}

/// <summary>
///  A step of a publisher action and the method that runs it.
/// </summary>
public class SyncPublisherStep(string name, string icon, Func<PublisherActionRequest, Task<PublisherActionResult>> action)
{
    /// <summary>
    /// Alias and Name both start as the given name, so the alias matches the display name until it
    /// is changed.
    /// </summary>
    public string Alias { get; set; } = name;
    public string Name { get; set; } = name;
    public string Icon { get; set; } = icon;
    public bool Enabled { get; set; } = true;
    public bool IsReportStep { get; set; }
    public bool IsFirstRemoteStep { get; set; }

    /// <summary>
    /// The delegate cannot be serialized, so it is left out of JSON. It is fixed when the step is
    /// built.
    /// </summary>
    [JsonIgnore]
    public Func<PublisherActionRequest, Task<PublisherActionResult>> Action { get; } = action;
}

/// <summary>
///  Where a publisher action has got to.
/// </summary>
public class SyncPublisherActionState
{
    public string ActionAlias { get; set; } = string.Empty;
    public int StepIndex { get; set; }
}
