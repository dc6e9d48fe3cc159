using Jumoo.Processing.Core.Processing.Interfaces;

using uSync.BackOffice;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;
using uSync.Publisher.Configuration;
using uSync.Publisher.Strategies.Extensions;

namespace uSync.Publisher.Models;

/// <summary>
///  Maps publisher requests to publish and pack requests.
/// </summary>
public static class SyncPublishRequestMapping
{
    /// <summary>
    ///  a publish request (for the publish service) from an action request, with its progress callbacks.
    /// </summary>
    public static SyncPublishRequest ToPublishRequest(this PublisherActionRequest request, uSyncCallbacks? callbacks = null)
        => new(request.Id)
        {
            RequestId = request.RequestId,
            Server = request.Server,
            Mode = request.Mode,
            Items = request.Items ?? [],
            Options = request.Options ?? new(),
            Attributes = request.Attributes ?? new(),
            AdditionalData = request.AdditionalData ?? [],
            PageNumber = request.PageNumber,
            PageSize = request.PageSize,
            HandlerFolder = request.HandlerFolder ?? string.Empty,
            HandlerSet = request.HandlerSet,
            HandlerGroup = request.HandlerGroup,
            IsBackgroundRequest = request.IsBackgroundRequest,
            ClientId = request.ClientId,
            User = request.User,
            SiteAssemblyName = request.SiteAssemblyName,
            Callbacks = callbacks ?? request.Callbacks,
        };

    /// <summary>
    ///  a pack request for the pack folder of a publish request.
    /// </summary>
    public static SyncPackRequest ToPackRequest(SyncPublishRequest request, string folder, string? handlerSet = null, uSyncPublisherOptions? publisherOptions = null)
    {
        // Items, Options, Attributes and Callbacks are the same objects the publish request holds.
        // The pack request works on shared state, not a copy.
        var packRequest = new SyncPackRequest
        {
            Id = request.Id,
            Folder = folder,
            HandlerSet = handlerSet ?? request.HandlerSet,
            HandlerGroup = request.HandlerGroup,
            HandlerFolder = request.HandlerFolder,
            PageNumber = request.PageNumber,
            PageSize = request.PageSize,
            Items = request.Items,
            Options = request.Options,
            Attributes = request.Attributes,
            Callbacks = request.Callbacks,
        };

        // This writes into the Custom dictionary that request.Options also holds, so the flag is
        // visible on the publish request too. It is only ever set here, never removed, and the
        // value is the string "true".
        if (publisherOptions?.AllowDeletingOfOrphanedItemsFromRoot == true)
            packRequest.Options.Custom["AllowDeletingOfOrphanedItemsFromRoot"] = "true";

        return packRequest;
    }

    /// <summary>
    ///  has the last page of items been processed (no page size is one page)
    /// </summary>
    public static bool IsPagingComplete(this SyncPublishRequest request, int total)
        => request.PageSize <= 0 || (request.PageNumber + 1) * request.PageSize >= total;

    /// <summary>
    ///  how many pages the items will take
    /// </summary>
    public static int ExpectedPageCount(this SyncPublishRequest request, int total)
        => request.PageSize <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(total / (double)request.PageSize));

    /// <summary>
    ///  a step response that reports the request's progress with a message.
    /// </summary>
    public static IProcessingStepResponse ToStepResponse(this SyncPublishRequest request, string message)
        => new PublisherActionResult(request.Id, true, actionComplete: true) { Message = message }.ToStepResponse();

    /// <summary>
    ///  a step response for the result of an action request.
    /// </summary>
    public static IProcessingStepResponse ToStepResponse(this PublisherActionRequest request, PublisherActionResult result)
        => result.ToStepResponse();
}

/// <summary>
///  Maps pack responses to publish responses and action results.
/// </summary>
public static class SyncPublishResponseMapping
{
    /// <summary>
    /// The response takes the request's Id, not an id from the pack response.
    /// </summary>
    public static SyncPublishResponse ToPublishResponse(SyncPackResponse response, SyncPublishRequest request)
        => ToPublishResponse(response, request.Id);

    /// <summary>
    /// Items passes through as it is, so a null list still means the step did not change the items.
    /// </summary>
    public static SyncPublishResponse ToPublishResponse(SyncPackResponse response, Guid id)
        => new(id, response.Success)
        {
            Message = response.Message,
            Items = response.Items,
            Actions = response.Actions,
            NextFolder = response.NextFolder,
            ResetPaging = response.ResetPaging,
            AllPagesProcessed = response.AllPagesProcessed,
            Total = response.Total,
            AdditionalData = response.AdditionalData,
        };

    /// <summary>
    ///  the action result of a publish response.
    /// </summary>
    public static PublisherActionResult ToActionResult(this SyncPublishResponse response, SyncPublishRequest request)
        => new(request.Id, response.Success, response.AllPagesProcessed, response.ResetPaging, response.AllPagesProcessed, response.NextFolder)
        {
            Message = response.Message,
            Items = response.Items,
            Actions = response.Actions,
            AdditionalData = response.AdditionalData,
            NextPage = request.PageNumber + 1,
        };

    /// <summary>
    ///  where a list of steps has got to.
    /// </summary>
    public static SyncStepsProgress UpdateProgress(this IEnumerable<SyncPublisherStep> steps, int currentStepIndex)
    {
        // Materialising once means Count and the indexer read the same snapshot, and a lazy
        // sequence is enumerated only once.
        var list = steps.ToList();
        // An index at or past the end, for example 3 of 3 steps, gives an empty step name instead
        // of throwing.
        return new SyncStepsProgress
        {
            CurrentStepIndex = currentStepIndex,
            CurrentStepName = currentStepIndex < list.Count ? list[currentStepIndex].Name : string.Empty,
            StepCount = list.Count,
        };
    }
}
