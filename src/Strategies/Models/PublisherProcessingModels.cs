using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Jumoo.Processing.Core.Configuration;
using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Publisher.Models;
using uSync.Publisher.Process.Models;

namespace uSync.Publisher.Strategies.Models;

[ProcessingSwagger("uSyncPublisher")]
public class PublisherProcessingOptions : ProcessingOptions, IProcessingOptions
{
    /// <summary>
    /// Serialized as the enum member name rather than its number, so clients send and receive the
    /// mode as text.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PublishMode Mode { get; set; }

    /// <summary>
    ///  The Server we are pushing to (or pulling from)
    /// </summary>
    public string? Server { get; set; }

    /// <summary>
    ///  EntityType 
    /// </summary>
    // used by the client to tell the publisher what type of entity we are working with
    public string? EntityType { get; set; }

    public bool CreateRestorePoint { get; set; } = false;

    public string? SiteAssemblyName { get; set; }

    // deeper options for the publisher, used by the publisher steps.
    public SyncPublisherOptions PublisherOptions { get; set; } = new();

    // this will mean we return an empty set of items at the report stage.
    // we are using this for a background report request so we don't want to 
    // export the import items. 
    public bool? IsBackgroundRequest { get; set; } = false;

    public List<SyncItem> Items { get; set; } = [];

    public int? PageSize { get; set; } = uSyncPublisher.DefaultPageSize;

    public string? HandlerGroup { get; set; } = "All";

    public string HandlerSet { get; set; } = "Publisher";

    /// <summary>
    /// Keys match regardless of case, so a client sending a key in different casing still finds the
    /// same entry. Values may be null.
    /// </summary>
    public Dictionary<string, string?> Custom { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Cultures { get; set; } = [];
}

/// <summary>
/// ToResponse below only accepts this request type.
/// </summary>
public class PublisherProcessingRequest : ProcessingRequest, IProcessingRequest
{
    public Dictionary<string, object?> AdditionalData { get; set; } = [];

    public SyncPackAttributes Attributes { get; set; } = new SyncPackAttributes();

    public SyncPublisherActionState? ActionState { get; set; }
}

public class PublisherProcessingResponse(Guid id, bool success) : ProcessingResponse(id, success)
{
    public Dictionary<string, object?> AdditionalData { get; set; } = [];

    /// <summary>
    ///  we need a global community object, so that it can be updated from 
    ///  the step magic that is currently going on. 
    /// </summary>
    public PublisherActionResult? ActionResult { get; set; }
}

public class PublisherProcessingStepResponse : ProcessingStepResponse
{
    public PublisherActionResult? ActionResult { get; set; }

    /// <summary>
    /// Any other request type throws, so publisher steps must only run under a
    /// PublisherProcessingRequest.
    /// </summary>
    public override IProcessingResponse ToResponse(IProcessingRequest request, bool success)
    {
        if (request is not PublisherProcessingRequest)
        {
            throw new InvalidOperationException("Request is not PublisherProcessingRequest");
        }

        // Next repeats the current action, pointed at the folder the step reported through
        // NextFolder. With no ActionResult that folder is null, and AdditionalData falls back to
        // an empty dictionary so it is never null.
        return new PublisherProcessingResponse(request.Id, success)
        {
            Message = this.Message,
            Options = this.Options,
            Results = this.Results,
            Next = ProcessingRequestAction.Clone(request.Action, ActionResult?.NextFolder),
            ActionResult = ActionResult,
            AdditionalData = ActionResult?.AdditionalData ?? [],
            Background = this.Background
        };
    }
}

public class uSyncPublisherPipeline : Pipeline
{

}
