/*
 * Runs a publisher request through one pass of a processing pipeline and returns the result as a
 * SyncPublishResponse. The first call, with no "pipelineId" in AdditionalData, creates a child
 * pipeline for the request's processor and strategy and stores the options on it. Later calls pass
 * back the id that ToSyncPublishResponse put in the response, so the same pipeline carries on from
 * where it stopped.
 */
using System;
using System.Threading.Tasks;

using Jumoo.Processing.Core.Pipelines;
using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;

using uSync.Expansions.Core.Strategies.Models;
using uSync.Publisher.Models;
using uSync.Publisher.Strategies.Extensions;
using uSync.Publisher.Strategies.Models;

namespace uSync.Publisher.Strategies.Processor;

public class PublisherProcessor(
    IPipelineService pipelineService,
    ILogger<PublisherProcessor> logger,
    IUserService userService)
{
    private readonly IPipelineService _pipelineService = pipelineService;
    private readonly ILogger<PublisherProcessor> _logger = logger;
    private readonly IUserService _userService = userService;

    /// <summary>
    /// Finds the acting user by the email in request.User; an empty value gives null, which is then
    /// passed as the user to every pipeline service call.
    /// </summary>
    private IUser? GetUserFromRequest(PublisherActionRequest request)
    {
        if (string.IsNullOrEmpty(request.User))
        {
            return null;
        }

        return _userService.GetByEmail(request.User);
    }

    public async Task<SyncPublishResponse> Process(PublisherActionRequest request, IProcessingOptions options)
    {
        string clientId = request.ClientId;

        var user = GetUserFromRequest(request);

        var pipelineId = Guid.Empty;

        if (!request.AdditionalData.TryGetValue("pipelineId", out var pipelineIdValue))
        {
            _logger.LogDebug("Creating Pipeline: {PipelineId}", pipelineId);

            var (processor, strategy) = request.GetProcessorAndStrategy();

            var pipeline = await _pipelineService.CreatePipeline(new CreatePipelineOptions
            {
                Alias = processor,
                Strategy = strategy,
                AsAChildPipeline = true,
                User = user,
            });

            pipelineId = pipeline.Id;

            // Options are only set when the pipeline is created; a resumed pipeline keeps the
            // options it was given on its first call.
            if (options is not null)
                await _pipelineService.UpdateOptions(pipelineId, options, user);
        }
        else
        {
            // The stored value is parsed from its string form, so either a Guid or a Guid string
            // works; anything else leaves Guid.Empty and ends in the exception below.
            if (Guid.TryParse(pipelineIdValue.ToString(), out var value))
            {
                pipelineId = value;
            }
        }

        if (pipelineId == Guid.Empty)
        {
            throw new InvalidOperationException("PipelineId not found in request");
        }

        _logger.LogDebug("Processing Pipeline: {PipelineId}", pipelineId);

        var pipelineCopy = await _pipelineService.GetPipeline(pipelineId, user);

        // A pipeline that cannot be found gives a failed response instead of an exception.
        if (pipelineCopy == null)
        {
            _logger.LogError("Pipeline not found: {PipelineId}", pipelineId);
            return new SyncPublishResponse
            {
                Success = false,
                Message = "Pipeline not found"
            };
        }

        var pipelineResults = await _pipelineService.Process(pipelineId, user, clientId);
        return pipelineResults.ToSyncPublishResponse();
    }

}
