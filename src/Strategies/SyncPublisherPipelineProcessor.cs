using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Umbraco.Extensions;

using uSync.Expansions.Core.Authorization;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.Helpers;
using uSync.Expansions.Core.Strategies.Extensions;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Process.Models;
using uSync.Publisher.Strategies.Models;

namespace uSync.Publisher.Strategies;


/// <summary>
///  handles the pipelines for publishers
/// </summary>
/// <remarks>
///  you can return multiple pipelines, allowing the compiler
///  to chose the one that has any additional options for interactive
///  export, and realtime export
/// </remarks>
[PipelineProcessor("PublisherPipeline")]
public class SyncPublisherPipelineProcessor(
    SyncPublishConfigService configService,
    IuSyncAccessHelper accessHelper) : PipelineProcessorBase
{
    private readonly SyncPublishConfigService _configService = configService;
    private readonly IuSyncAccessHelper _accessHelper = accessHelper;

    /// <summary>
    /// Maps each strategy to the permission checked in Create; it must hold every name listed in
    /// Strategies.
    /// </summary>
    private Dictionary<string, string> _permissions = new Dictionary<string, string>
    {
        { "RealtimePushStrategy" , "uSync.UserPermission.Push" },
        { "RealtimePullStrategy" , "uSync.UserPermission.Pull" },

        { "RealtimeSettingsPushStrategy" , "uSync.UserPermission.Push" },
        { "RealtimeSettingsPullStrategy" , "uSync.UserPermission.Pull" },

        { "BackgroundPushStrategy" , "uSync.UserPermission.Push" },
        { "BackgroundPullStrategy" , "uSync.UserPermission.Pull" },

        { "BackgroundSettingsPushStrategy" , "uSync.UserPermission.Push" },
        { "BackgroundSettingsPullStrategy" , "uSync.UserPermission.Pull" }
    };

    /// <summary>
    ///  user by uSyncPublisherUI to work out what 
    ///  options to return to the front end to show.
    /// </summary>
    public override string[] Strategies => [
        "RealtimePushStrategy", "RealtimePullStrategy",
        "RealtimeSettingsPushStrategy", "RealtimeSettingsPullStrategy",

        "BackgroundPushStrategy", "BackgroundPullStrategy",
        "BackgroundSettingsPushStrategy", "BackgroundSettingsPullStrategy"
        ];

    /// <summary>
    ///  Creates the pipeline, we dont currently worry about which strategy name 
    ///  we just create the pipeline - everything is then handled in the processing steps 
    ///  using the options from that strategy
    /// </summary>
    public override async Task<IPipeline> Create(string strategy)
    {
        // Checking the name first means an unknown strategy gets this message instead of failing
        // on the permission lookup below.
        if (!Strategies.InvariantContains(strategy))
        {
            throw new InvalidOperationException($"Invalid strategy {strategy} for this processor {nameof(SyncPublisherPipelineProcessor)}");
        }

        // This lookup is exact, so every name in Strategies needs a key in _permissions with the
        // same spelling.
        if (!await _accessHelper.IsAuthorized(_permissions[strategy]))
        {
            throw new InvalidOperationException("You do not have permission to use this strategy");
        }

        var pipeline = new uSyncPublisherPipeline()
        {
            Alias = Alias,
            Strategy = strategy
        };

        // New pipelines start in the Created status and carry the request built below.
        var state = new PipelineState()
        {
            Status = PipelineStatus.Created
        };

        // There may be no current user, in which case the request records an empty user name.
        var user = await _accessHelper.GetUser();
        var request = new PublisherProcessingRequest
        {
            Strategy = strategy,
            User = user?.Username ?? ""
        };

        state.CurrentRequest = request;
        pipeline.State = state;

        // pipeline options, will describe the whole pipeline 
        pipeline.Options = CreateOptions();

        return pipeline;
    }

    /// <summary>
    ///  create the pipeline options that are the same for all exports and imports
    /// </summary>
    private PublisherProcessingOptions CreateOptions()
        => new()
        {
            SiteAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name,
            PageSize = _configService.Options.PageSize,
            CreateRestorePoint = false,
        };

    /// <summary>
    ///  Process and format the results we get back from some of the strategy steps 
    /// </summary>
    /// <remarks>
    ///  steps can return a variety of items to the results, some of those 
    ///  need to be moved to the options (so steps that come after can use those items)
    ///  e.g the export step will return all the sync items exported, that row needs to 
    ///  then be set into the options (so the final steps can use that result)
    /// </remarks>
    public override Task<IPipeline> ProcessResults(IPipeline pipeline, IProcessingResponse response)
    {
        // Responses or options of other types come back unchanged and also skip
        // base.ProcessResults.
        if (response is not PublisherProcessingResponse providerResponse)
            return Task.FromResult(pipeline);

        if (pipeline.Options is not PublisherProcessingOptions pipelineOptions)
            return Task.FromResult(pipeline);


        // make sure the results are processing results, because we want them to always be 
        if (pipeline.Results is not ProcessingResults)
        {
            // the base pipeline will always make sure this is set. 
            pipeline.Results = new ProcessingResults();
        }

        if (providerResponse == null)
        {
            return Task.FromResult(pipeline);
        }


        if (providerResponse.ActionResult?.Items != null)
        {
            // Replaces rather than appends, so the latest step's items win; a response without
            // items keeps the earlier list.
            pipelineOptions.Items = providerResponse.ActionResult.Items.ToList() ?? new List<Core.Sync.SyncItem>();
        }

        if (providerResponse.Results is not null)
        {
            pipeline.Results ??= new ProcessingResults();
            pipeline.Results.Results.MergeResults(providerResponse.Results);
        }

        var request = pipeline.State.CurrentRequest as PublisherProcessingRequest;
        if (request != null)
        {
            // Overwritten on every response, even when the new AdditionalData is null.
            request.AdditionalData = providerResponse.AdditionalData;
        }

        // These names must match the ones in Strategies exactly, as the comparison is
        // case-sensitive.
        if (pipeline.Strategy == "BackgroundPushStrategy"
            || pipeline.Strategy == "BackgroundPullStrategy"
            || pipeline.Strategy == "BackgroundSettingsPushStrategy"
            || pipeline.Strategy == "BackgroundSettingsPullStrategy")
        {
            // release date is set as a background option (can come from custom, ui etc)
            if (pipelineOptions.PublisherOptions?.Custom?.TryGetValue("releaseDate", out string? value) == true
                && value != null)
            {
                // TryAdd keeps any background_releaseDate already present, but releaseDate is
                // removed either way, so the earlier value wins.
                pipelineOptions.PublisherOptions.Custom.TryAdd("background_releaseDate", value);
                pipelineOptions.PublisherOptions.Custom.Remove("releaseDate");
            }
        }

        pipeline.Options = pipelineOptions;
        return base.ProcessResults(pipeline, response);
    }


    /// <summary>
    ///  Update the options after they have been selected by the front end options 
    ///  do all the setting up of then so that the strategies don't need to worry about this
    /// </summary>
    public override Task<IProcessingOptions> UpdateOptions(IProcessingOptions processingOptions)
    {
        if (processingOptions is not PublisherProcessingOptions options)
        {
            throw new InvalidOperationException($"Invalid options type {processingOptions.GetType()} for this processor {nameof(SyncPublisherPipelineProcessor)}");
        }

        // Returning here also skips UpdateSyncItemFlags, so items keep whatever flags they already
        // had.
        if (options.EntityType == null)
        {
            // some strategies might not have an entity type (like settings)
            return Task.FromResult((IProcessingOptions)options);
        }

        var entityType = uSyncEntityTypeHelper.ConvertClientEntityType(options.EntityType);

        options.PublisherOptions ??= new SyncPublisherOptions();
        options.PublisherOptions.IncludeFiles = uSyncEntityTypeHelper.IsFileEntity(options.EntityType);
        // Other modes leave IncludeFileHash as it was, rather than setting it to false.
        if (options.Mode is PublishMode.ExportToArchive or PublishMode.FullExport)
        {
            options.PublisherOptions.IncludeFileHash = true;
        }

        options.PublisherOptions.IncludeContent = true;
        options.PublisherOptions.IncludeContents = true;
        options.PublisherOptions.PrimaryType = entityType;

        // An empty or null culture list keeps any cultures already on PublisherOptions.
        if (options.Cultures?.Count > 0)
        {
            options.PublisherOptions.Cultures = options.Cultures;
        }

        if (options.Custom?.Count > 0)
        {
            options.PublisherOptions.Custom = options.Custom ?? [];
        }

        // Always taken from config, replacing any value the front end sent.
        options.PublisherOptions.Custom["removeRenamedFiles"]
            = _configService.Options.AllowDeletingOfRenamedMediaFiles.ToString();

        // call the wide method to update all the sync item flags.
        UpdateSyncItemFlags(options);

        return Task.FromResult((IProcessingOptions)options);
    }

    /// <summary>
    ///  updates all the sync item dependency flags, 
    ///  doing this here means that we don't have to pass 
    ///  the options into strategies (as same check is done in each)
    /// </summary>
    private static void UpdateSyncItemFlags(PublisherProcessingOptions options)
    {
        options.PublisherOptions ??= new SyncPublisherOptions();

        // update the flags on the way through. 
        var flags = options.PublisherOptions.ToDependencyFlags();
        // Runs after every other option change in UpdateOptions so the flags reflect the final
        // settings; every item gets the same flags value.
        options.Items.ForEach(item => item.Flags = flags);
    }

}
