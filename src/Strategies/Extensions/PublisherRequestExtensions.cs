/*
 * Converts a generic processing bundle into a publisher action request, filling defaults for
 * missing values and setting which item types may be treated as orphans. It also converts a
 * publisher action result back into a step response. The request conversion needs the bundle's
 * request and options to be the publisher-specific types. GetProcessorAndStrategy reads the
 * processor and strategy names from the request's additional data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Jumoo.Processing.Core.Processing.Interfaces;

using uSync.BackOffice;
using uSync.Core;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Strategies.Models;

namespace uSync.Publisher.Strategies.Extensions;
internal static class PublisherRequestExtensions
{
    public static PublisherActionRequest ToPublisherActionRequest(
        this IProcessingBundle bundle,
        uSyncPublisherOptions config)
    {

        // A bundle carrying another request or options type throws InvalidOperationException
        // instead of producing a partly filled request.
        var processingRequest = bundle.Request as PublisherProcessingRequest
            ?? throw new InvalidOperationException("Request is not PublisherProcessingRequest");

        var options = bundle.Options as PublisherProcessingOptions
            ?? throw new InvalidOperationException("Options is not PublisherProcessingOptions");

        var request = new PublisherActionRequest
        {
            RequestId = processingRequest.Id,
            PageNumber = processingRequest.Action?.Page ?? 0,
            PageSize = config.PageSize,
            HandlerFolder = processingRequest.Action?.SubStep ?? string.Empty,
            HandlerSet = options.HandlerSet ?? "Publisher",
            HandlerGroup = options.HandlerGroup ?? "All",
            IsBackgroundRequest = options.IsBackgroundRequest ?? false,
            AdditionalData = processingRequest.AdditionalData ?? new Dictionary<string, object>(),
            Items = options.Items,
            Options = options.PublisherOptions ?? new(),
            Attributes = processingRequest.Attributes,
            ClientId = processingRequest.ClientId ?? "",
            User = processingRequest.User ?? "",
            Id = processingRequest.Id,
            SiteAssemblyName = options.SiteAssemblyName,
            Server = options.Server ?? string.Empty,
            Mode = options.Mode,

            ActionAlias = processingRequest.Action?.Alias ?? string.Empty,
            StepIndex = processingRequest.ActionState?.StepIndex ?? 0,

        };

        // Runs after construction because it reads request.Options, which the `new()` default
        // above keeps non-null.
        UpdateOrphanTypes(request, config);

        return request;
    }

    private static void UpdateOrphanTypes(PublisherActionRequest request, uSyncPublisherOptions config)
    {
        // With no primary type, OrphanTypes stays as supplied on the processing request's
        // attributes.
        if (string.IsNullOrWhiteSpace(request.Options?.PrimaryType)) return;

        // Matching is case-insensitive, so "Content" and "document" both give ["document"].
        switch(request.Options.PrimaryType.ToLower())
        {
            case "document":
            case "content":
                request.Attributes.OrphanTypes = ["document"];
                return;
            case "media":
                request.Attributes.OrphanTypes = ["media"];
                return;
            // Any other type, such as "dictionary", becomes its own orphan type only when the
            // config allows this for all types; otherwise control falls through to the empty list
            // below.
            default:
                if (config.AllowDeletingOfOrphanedItemsForAllTypes)
                {
                    request.Attributes.OrphanTypes = [request.Options.PrimaryType];
                    return;
                }
                break;
        }

        request.Attributes.OrphanTypes = [];
    }

    public static IProcessingStepResponse ToStepResponse(this PublisherActionResult result)
        => new PublisherProcessingStepResponse
        {
            ActionResult = result,
            Message = result.Message,
            StepComplete = result.ActionComplete || result.AllPagesProcessed,
            ResetPaging = result.ResetPaging,
            NextSubStep = result.NextFolder,
            ProducedReport = (result.Actions?.Where(x => x.Change != ChangeType.NoChange))?.Any() ?? false,
            HasChanges = (result.Actions?.Where(x => x.Change != ChangeType.NoChange))?.CountChanges() > 0,
            Results = new Dictionary<string, object>() { { "actions", result.Actions } },
        };

    public static (string processor, string strategy) GetProcessorAndStrategy(this PublisherActionRequest request)
    {

        // Both keys must hold strings; a missing key or a non-string value throws, with the
        // processor checked first.
        if (!request.AdditionalData.TryGetValue("processor", out var processorObj) || processorObj is not string processor)
            throw new InvalidDataException("Processor not found in request");
        if (!request.AdditionalData.TryGetValue("strategy", out var strategyObj) || strategyObj is not string strategy)
            throw new InvalidDataException("Strategy not found in request");

        return (processor, strategy);

    }

}
