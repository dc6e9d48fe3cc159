/*
 * Turns a pipeline into the SyncPublishResponse returned to the caller, taking items and extra
 * data from the pipeline's options and actions from its results, and adding the pipeline id under
 * "pipelineId" in AdditionalData so PublisherProcessor can resume the same pipeline on the next
 * call.
 */
using System;
using System.Linq;

using Jumoo.Processing.Core.Pipelines.Models;

using uSync.BackOffice;
using uSync.Expansions.Core.Strategies.Models;
using uSync.Publisher.Models;

namespace uSync.Publisher.Strategies.Processor;

internal static class ProcessingPublisherExtensions
{
    public static SyncPublishResponse ToSyncPublishResponse(this IPipeline pipeline)
    {
        if (pipeline.Options is not SyncPackProcessingOptions publisherOptions)
        {
            throw new InvalidOperationException("Pipeline options are not PublisherProcessingOptions");
        }

        // Success is true for any status other than Failed, so a pipeline still part way through
        // counts as a success, while AllPagesProcessed is true only once the status is Completed.
        var response = new SyncPublishResponse
        {
            Id = pipeline.Id,
            Success = pipeline.State.Status != PipelineStatus.Failed,
            Message = "",
            Items = publisherOptions.Items,
            NextFolder = "",
            ResetPaging = false,
            AdditionalData = publisherOptions.AdditionalData ?? [],
            Total = publisherOptions.Items.Count(),
            AllPagesProcessed = pipeline.State.Status == PipelineStatus.Completed
        };

        // add pipeline id 
        response.AdditionalData["pipelineId"] = pipeline.Id;

        // Actions stay unset unless results exist and hold an "actions" entry that is an IList of
        // uSyncAction.
        if (pipeline.Results != null && pipeline.Results.Results.TryGetValue("actions", out var actions)
            && actions is System.Collections.Generic.IList<uSyncAction> uSyncActions)
        {
            response.Actions = uSyncActions;
        }

        return response;
    }
}
