/*
 * Runs the pull side of a publish: a remote server calculates, exports and streams back a package,
 * and this site then reports on it and imports it. InitializeSharedSteps maps each step name to a
 * delegate. InitializeSharedActions then groups those steps into a pull-export action and a
 * pull-import action, so the steps must be registered first. Remote steps post the bundle's
 * request to an endpoint on the chosen server and unpack the returned stream through
 * PublishService. Local steps pass the bundle to a PublishService method through ProcessStep.
 * GetActions switches optional actions on or off for the chosen server and primary item, then
 * returns only the enabled ones.
 */
using Jumoo.Processing.Core.Processing.Extensions;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

using System.Net.Http.Json;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.Restore.Strategies.Models;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Extensions;
using uSync.Publisher.Strategies.Models;

namespace uSync.Publisher.Strategies.Strategy;
public abstract class PublisherStrategyPullBase : InteractiveStrategyBase
{
    protected PublisherStrategyPullBase(SyncPublishService publishService, SyncServerService serverService, ILoggerFactory loggerFactory, ILogger<InteractiveStrategyBase> logger, SyncPublishConfigService syncPublishConfig, IContentService contentService, IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    protected override void InitializeSharedSteps()
    {
        // The base steps are registered first. Assigning by key below then replaces any base entry
        // that has the same step name.
        base.InitializeSharedSteps();

        // Calculate and Dependencies both forward to remote methods. The remote "PullGetItems"
        // call does the item gathering, and "PullCalculate" works out items and dependencies
        // together.
        _sharedSteps[StepNames.Calculate] = new ProcessingStep(StepNames.Calculate, "icon-settings", "Calculate", PullGetAllItems);
        _sharedSteps[StepNames.Dependencies] = new ProcessingStep(StepNames.Dependencies, PullGetDependencies);

        _sharedSteps[StepNames.PullExport] = new ProcessingStep(StepNames.PullExport, "icon-box", "Export", PullExport);
        _sharedSteps[StepNames.PullHashFiles] = new ProcessingStep(StepNames.PullHashFiles, PullHashFiles);
        _sharedSteps[StepNames.PullFetch] = new ProcessingStep(StepNames.PullFetch, "icon-shipping", "Fetch", PullFetch);
        _sharedSteps[StepNames.PullReport] = new ProcessingStep(StepNames.PullReport, PullReport);
        _sharedSteps[StepNames.PullReportFiles] = new ProcessingStep(StepNames.PullReportFiles, PullReportFiles);
        _sharedSteps[StepNames.PullGetReport] = new ProcessingStep(StepNames.PullGetReport, PullGetReport);
        _sharedSteps[StepNames.PullCleanReport] = new ProcessingStep(StepNames.PullCleanReport, PullCleanReport);

        _sharedSteps[StepNames.PullMedia] = new ProcessingStep(StepNames.PullMedia, "icon-pictures", "Media", PullMedia);
        _sharedSteps[StepNames.PullInlineMedia] = new ProcessingStep(StepNames.PullInlineMedia, PullInlineMedia);
        _sharedSteps[StepNames.PullImportMedia] = new ProcessingStep(StepNames.PullImportMedia, PullImportMedia);

        _sharedSteps[StepNames.PullFiles] = new ProcessingStep(StepNames.PullFiles, "icon-documents", "Files", PullFiles);
        _sharedSteps[StepNames.PullImportFiles] = new ProcessingStep(StepNames.PullImportFiles, PullImportFiles);

        _sharedSteps[StepNames.PullImportPublish] = new ProcessingStep(StepNames.PullImportPublish, "icon-infinity", "Publish", PullImportPublish);
        _sharedSteps[StepNames.PullImportFinalize] = new ProcessingStep(StepNames.PullImportFinalize, PullImportFinalize);

        _sharedSteps[StepNames.PullImportResults] = new ProcessingStep(StepNames.PullImportResults, PullImportResults);
    }

    protected override void InitializeSharedActions()
    {
        // The base actions are set up first so the shared steps and actions it adds are in place.
        // The import action below looks up "import.start" and "import.end", which this class does
        // not register itself.
        base.InitializeSharedActions();

        // Runs the restore-point strategy as an inline child pipeline, leaving media out. The
        // title timestamp set here is only the starting value, because GetActions rewrites it on
        // every call.
        _sharedActions[StepNames.CreateRestorePoint] = new ProcessingChildPipelineAction(StepNames.CreateRestorePoint,
            "restorePointsPipeline", uSync.Expansions.Core.Restore.uSyncRestorePoints.Strategies.Create)
        {
            Options = new RestorePointProcessingOptions()
            {
                Source = "Publisher",
                Title = $"Publisher pull import {DateTime.Now:yyyyMMddHHmmss}",
                IncludeMedia = false,
                IsInline = true,

            }
        };

        // The order matters. Items and dependencies are worked out remotely, the package is built
        // on the source, file hashes are listed, and the package is fetched. Only after that do
        // the report steps read what has arrived locally.
        _sharedActions[ActionNames.PullExport] = new ProcessingAction(ActionNames.PullExport)
        {
            Steps = [
                _sharedSteps[StepNames.Calculate],
                _sharedSteps[StepNames.Dependencies],
                _sharedSteps[StepNames.PullExport],
                _sharedSteps[StepNames.PullHashFiles],
                _sharedSteps[StepNames.PullFetch],

                _sharedSteps[StepNames.PullReport],
                _sharedSteps[StepNames.PullReportFiles],
                _sharedSteps[StepNames.PullGetReport],
                _sharedSteps[StepNames.PullCleanReport]
            ]
        };

        // Media and inline media are pulled and imported before website files. Both come before
        // the items are imported and published, so content is imported after the media and files
        // it may refer to.
        _sharedActions[ActionNames.PullImport] = new ProcessingAction(ActionNames.PullImport)
        {
            Steps = [
                _sharedSteps["import.start"],

                _sharedSteps[StepNames.PullMedia],
                _sharedSteps[StepNames.PullInlineMedia],
                _sharedSteps[StepNames.PullImportMedia],

                _sharedSteps[StepNames.PullFiles],
                _sharedSteps[StepNames.PullImportFiles],

                _sharedSteps[StepNames.PullImportPublish],
                _sharedSteps[StepNames.PullImportFinalize],

                _sharedSteps["import.end"]
            ]
        };
    }

    public override List<IProcessingAction> GetActions(IProcessingBundle bundle)
    {
        // If there is no bundle, or it is not a publisher request with publisher options, no
        // per-server toggling happens and the current enabled set is returned unchanged.
        if (bundle is null
            || bundle.Request is not PublisherProcessingRequest
            || bundle.Options is not PublisherProcessingOptions publisherOptions)
        {
            return _actions.Where(x => x.Enabled).ToList();
        }

        // A missing server name becomes an empty string for the lookup. If no server is found, the
        // toggles are again left untouched.
        var server = ServerService.GetServer(publisherOptions.Server ?? "", false);
        if (server is null)
        {
            return _actions.Where(x => x.Enabled).ToList();
        }

        // The language action follows ShouldShowVariants for the primary item. The report action
        // follows the server's "report" setting, which defaults to true when it is not set.
        _actions.EnableAction("import.language", ShouldShowVariants(server, publisherOptions.Items.GetPrimaryItem()));
        _actions.EnableAction("import.report", server.PublisherSettings.ValueOrDefault("report", true));
        // The restore point is enabled only when the option is explicitly true. A null
        // PublisherOptions or a false value disables it.
        _actions.EnableAction(StepNames.CreateRestorePoint, publisherOptions.PublisherOptions?.CreateRestorePoint == true);
        // The pattern match both checks the type and reaches the options. Refreshing the title
        // here stamps each restore point with the time actions were requested, not the time the
        // actions were built.
        if (_sharedActions[StepNames.CreateRestorePoint] is ProcessingChildPipelineAction { Options: RestorePointProcessingOptions restorePoint })
            restorePoint.Title = $"Publisher pull import {DateTime.Now:yyyyMMddHHmmss}";

        // The alias is matched without regard to case. If no "import.config" action exists, the
        // canSchedule property is simply not set.
        var import = _actions.FirstOrDefault(x => x.Alias.InvariantEquals("import.config"));
        if (import is not null)
        {
            import.Properties["canSchedule"] = ShouldEnableScheduling(server, publisherOptions.Items.GetPrimaryItem());
        }

        return _actions.Where(x => x.Enabled).ToList();
    }

    /// <remarks>
    ///  the 'trick' here is that every action does the client/start + request loop
    ///  but the only one for 'pull' that actually does any work is the PullGetItems one
    ///  which does the whole client/start/items bit, 
    ///  - so whilst we have to pass this step into the pipeline, it should immediatly clean out.
    /// </remarks>
    protected async Task<Attempt<IProcessingStepResponse?>> PullGetAllItems(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "PullGetItems");

    /// <remarks>
    ///  same trick as before, this step actually calculates both the items, and their dependencies.
    /// </remarks>
    protected async Task<Attempt<IProcessingStepResponse?>> PullGetDependencies(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "PullCalculate");

    /// <remarks>
    ///  pull export create's the zip package on the source.
    /// </remarks>
    protected async Task<Attempt<IProcessingStepResponse?>> PullExport(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "PullExport");

    /// <remarks>
    ///  HashFiles just returns the list of all files and their hashes 
    ///  (so we can compare and only download the new / changed files)
    /// </remarks>
    protected async Task<Attempt<IProcessingStepResponse?>> PullHashFiles(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "PullExportFiles");

    /// <summary>
    /// The fetched package arrives as one response, so PullSingleFile marks all pages as processed.
    /// The step's success follows the result's Success flag.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse?>> PullFetch(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        var result = await PullSingleFile(request, "PullFetch");

        return Attempt.If(result.Success, result.ToStepResponse());
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullReport(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.ReportChanges);

    protected async Task<Attempt<IProcessingStepResponse?>> PullReportFiles(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.ReportWebsiteFileChanges);

    protected async Task<Attempt<IProcessingStepResponse?>> PullGetReport(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.GetReportActions);

    /// <summary>
    /// The request is built only to shape the step response labelled "Cleaning". The folder work
    /// uses the bundle's request Id, which is assumed to be non-null.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse?>> PullCleanReport(IProcessingBundle bundle)
    {
        // Clean report reads a folder and re-populates it.
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options)
            .ToPublishRequest();

        await PublishService.CleanReportedFolder(bundle.Request.Id!);

        return Attempt<IProcessingStepResponse?>.Succeed(request.ToStepResponse("Cleaning"));
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullMedia(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        // force page size to be the minimum of the overall page size and the media page size
        // for the single fetch of media
        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);
        // The keys of the media the import needs are gathered locally. If the list is empty,
        // PullFromRemote returns a skipped, complete result without posting anything.
        var mediaRequest = new PublisherActionListRequest<Guid>(request)
        {
            Values = (await PublishService.GetRequiredMediaKeys(request)).ToList(),
        };
        var result = await PullFromRemote(mediaRequest, "PullMedia");
        return Attempt.If(result.Success, result.ToStepResponse());
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullInlineMedia(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        // Inline media uses the same page-size cap as media by key. The values here are strings
        // rather than Guids.
        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);
        var mediaRequest = new PublisherActionListRequest<string>(request)
        {
            Values = (await PublishService.GetRequiredInlineMedia(request)).ToList(),
        };

        var result = await PullFromRemote(mediaRequest, "PullInlineMedia");
        return Attempt.If(result.Success, result.ToStepResponse());
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullImportMedia(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        // The media import is capped at the same smaller page size used when pulling media, so it
        // is sent with the same page size as the pull.
        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);

        return await ProcessStep(request, PublishService.ImportMedia);
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullFiles(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);

        // Only the website file names that PublishService reports as required are requested. An
        // empty list is skipped in the same way as media.
        var fileRequest = new PublisherActionListRequest<string>(request)
        {
            Values = (await PublishService.GetRequiredWebsiteFileNames(request)).ToList(),
        };

        var result = await PullFromRemote(fileRequest, "PullFiles");

        return Attempt.If(result.Success, result.ToStepResponse());
    }

    protected async Task<Attempt<IProcessingStepResponse?>> PullImportFiles(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.ImportWebsiteFiles);

    protected async Task<Attempt<IProcessingStepResponse?>> PullImportPublish(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.ImportItems);

    protected async Task<Attempt<IProcessingStepResponse?>> PullImportFinalize(IProcessingBundle bundle)
        => await ProcessStep(bundle, PublishService.ImportFinalize);

    protected async Task<Attempt<IProcessingStepResponse?>> PullImportResults(IProcessingBundle bundle) 
        => await ProcessStep(bundle, PublishService.GetImportResults);

    /// <summary>
    /// Used where the remote returns everything in one reply. Setting AllPagesProcessed stops the
    /// step from being treated as needing more pages.
    /// </summary>
    protected async Task<PublisherActionResult> PullSingleFile(PublisherActionRequest request, string method)
    {
        var result = await PullFromRemote(request, method);
        result.AllPagesProcessed = true;
        return result;
    }

    protected async Task<PublisherActionResult> PullFromRemote(PublisherActionRequest request, string method)
    {
        // A request without a server name throws at once. A name that does not match a known
        // server throws KeyNotFoundException.
        if (request.Server is null)
            throw new NullReferenceException("Server name is missing");

        var server = ServerService.GetServer(request.Server, false)
                    ?? throw new KeyNotFoundException("Cannot find server $" + request.Server);

        // The endpoint is built from the server's URL and the remote method name, so method must
        // name an operation the remote exposes.
        var endpoint = GetEndPointByUrl(server.Url, method);

        // The hub is opened before the post so its ConnectionId can go in the request. ClientId is
        // left empty when no hub is returned.
        var hub = await GetSignalRHub(server.Alias, method, request.Callbacks);
        try
        {
            using var client = GetHMACClient();

            request.ClientId = hub?.ConnectionId ?? string.Empty;

            // The request is posted with the HMAC client and the response is checked before its
            // body is read. The whole body stream is then unpacked under the request Id.
            var result = await client.PostOptionsAsync(endpoint, request);
            await result.EnsureRemoteResponse();

            var stream = await result.Content.ReadAsStreamAsync();

            // unpack the stream on the server.
            await PublishService.UnpackStream(request.Id!, stream);

            return new PublisherActionResult(request.Id, true);
        }
        finally
        {
            // The hub is disposed in finally, so the connection closes whether the post, the check
            // or the unpacking succeeds or throws.
            if (hub is not null)
                await hub.DisposeAsync();
        }
    }

    // because these are all specific, they can't be
    // combined into one step / actions
    // - the step arg is important (generic step just because alias = step)
    protected async Task<PublisherActionResult> PullFromRemote<TObject>(
            PublisherActionListRequest<TObject> request, string method)
    {
        if (request.Server is null)
            throw new NullReferenceException("Server name is missing");

        var server = ServerService.GetServer(request.Server, false)
                    ?? throw new KeyNotFoundException("Cannot find server $" + request.Server);

        var endpoint = GetEndPointByUrl(server.Url, method);

        // The server lookup and endpoint are resolved before this check, so a bad server name
        // still throws even when there is nothing to fetch. Null or empty values return success
        // with the skip flag set.
        if (request.Values is null || request.Values.Count == 0)
        {
            return new PublisherActionResult(request.Id, true, true); // skip already true
        }

        var hub = await GetSignalRHub(server.Alias, method, request.Callbacks);


        try
        {
            using var client = GetHMACClient();
            request.ClientId = hub?.ConnectionId ?? string.Empty;

            var result = await client.PostOptionsAsync(endpoint, request);
            await result.EnsureRemoteResponse();

            var stream = await result.Content.ReadAsStreamAsync();

            // Unpacking is guarded against a null stream. Either way the call counts as a success.
            if (stream is not null)
            {
                // unpack the stream on the server.
                await PublishService.UnpackStream(request.Id!, stream);
            }

            // Completion is worked out by IsPagingComplete from the number of values sent. A later
            // page can continue when this batch did not finish the set.
            return new PublisherActionResult(request.Id, true, request.IsPagingComplete(request.Values.Count));
        }
        finally
        {
            if (hub is not null)
                await hub.DisposeAsync();
        }


    }
}
