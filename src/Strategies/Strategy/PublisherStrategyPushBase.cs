/*
 * Defines the abstract push strategy. It registers named processing steps and groups them into two
 * ordered actions. The export action gathers, exports and uploads a package, then has the remote
 * site report on it. The import action has the remote site take in media, files and content, then
 * clean up. Local steps run a PublishService call through ProcessStep, and remote steps pass an
 * endpoint method name to RemoteProcessingStep. The media and file steps first ask the remote
 * server which items it needs through GetListRequest, then pack those items into a stream and
 * upload it page by page, while GetActions turns actions and steps on or off for the chosen server
 * and options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Jumoo.Processing.Core.Processing.Extensions;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

using uSync.Core;
using uSync.Core.Extensions;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Extensions;
using uSync.Publisher.Strategies.Models;

using Constants = uSync.Publisher.Configuration.Constants;

namespace uSync.Publisher.Strategies.Strategy;

/// <summary>
///  Push content to a remote Umbraco site.
/// </summary>
/// <remarks>
///  This strategy gets its information about what to push from the 'Package' process
///  but pushing files its own custom service endpoint because they are binary, 
///  and also because we are enhancing it push Media, to push those files. 
/// </remarks>
public abstract class PublisherStrategyPushBase : InteractiveStrategyBase
{
    /// <summary>
    /// Only hands every service to the base strategy; all step and action wiring happens in the
    /// Initialize overrides.
    /// </summary>
    public PublisherStrategyPushBase(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<PublisherStrategyPushBase> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    {
    }

    /// <inheritdoc/>
    protected override void InitializeSharedSteps()
    {
        // The base registrations run first, so any entry added below with the same key overwrites
        // the base one, because indexer assignment replaces rather than throws.
        base.InitializeSharedSteps();

        // The four-argument form gives a step an icon and a label; steps registered with only a
        // name and a handler carry neither.
        _sharedSteps[StepNames.Calculate] = new ProcessingStep(StepNames.Calculate, "icon-settings", "Calculate", PushGetAllItems);
        _sharedSteps[StepNames.Dependencies] = new ProcessingStep(StepNames.Dependencies, PushCalculate);
        _sharedSteps[StepNames.PushExport] = new ProcessingStep(StepNames.PushExport, "icon-box", "Export", PushExport);
        _sharedSteps[StepNames.PushFiles] = new ProcessingStep(StepNames.PushFiles, PushWebsiteFiles);
        _sharedSteps[StepNames.PushToServer] = new ProcessingStep(StepNames.PushToServer, "icon-shipping", "Push", PushToServer);
        _sharedSteps[StepNames.RunReport] = new ProcessingStep(StepNames.RunReport, "icon-slideshow", "Report", PushRunReport);
        _sharedSteps[StepNames.ReportFiles] = new ProcessingStep(StepNames.ReportFiles, PushReportWebsiteFiles);
        _sharedSteps[StepNames.GetReport] = new ProcessingStep(StepNames.GetReport, GetReport);
        _sharedSteps[StepNames.CleanReport] = new ProcessingStep(StepNames.CleanReport, CleanReportFolder);

        _sharedSteps[StepNames.CreateRestorePoint] = new ProcessingStep(
                StepNames.CreateRestorePoint,
                "icon-pushpin",
                "RestorePoint",
                CreateRestorePoint);

        _sharedSteps[StepNames.PushRequiredMedia] = new ProcessingStep(
             StepNames.PushRequiredMedia,
             "icon-truck",
             "Pushing",
             PushRequiredMedia);


        // including the inline media step
        _sharedSteps[StepNames.PushRequiredInlineMedia] = new ProcessingStep(
            StepNames.PushRequiredInlineMedia,
            "icon-pictures",
            "Media",
            PushRequiredInlineMedia);


        _sharedSteps[StepNames.PushImportMedia] = new ProcessingStep(
            StepNames.PushImportMedia,
            PushImportMedia);

        _sharedSteps[StepNames.PushRequiredFiles] = new ProcessingStep(
             StepNames.PushRequiredFiles,
             "icon-folders",
             "Files",
             PushRequiredFiles);

        _sharedSteps[StepNames.PushImportFiles] = new ProcessingStep(
            StepNames.PushImportFiles,
            PushImportFiles);

        _sharedSteps[StepNames.PushPublish] = new ProcessingStep(
            StepNames.PushPublish,
            "icon-rocket",
            "Publish",
            PushPublish);

        _sharedSteps[StepNames.PushFinalize] = new ProcessingStep(
            StepNames.PushFinalize,
            PushFinalize);


        _sharedSteps[StepNames.PushGetResults] = new ProcessingStep(
            StepNames.PushGetResults,
            PushGetResults);

        _sharedSteps[StepNames.PushClean] = new ProcessingStep(
            StepNames.PushClean,
            PushClean);
    }

    /// <inheritdoc/>
    protected override void InitializeSharedActions()
    {
        base.InitializeSharedActions();

        // Order matters here: items are gathered, then dependencies, then exported, then local
        // files are hashed, and only then is the pack uploaded. The remote report steps run last,
        // finishing with the report folder clean-up. Each key must already be in _sharedSteps, or
        // the dictionary indexer throws KeyNotFoundException while the actions are being built.
        _sharedActions[ActionNames.PushExport] = new ProcessingAction(ActionNames.PushExport)
        {
            Steps = [
                _sharedSteps[StepNames.Calculate],
                _sharedSteps[StepNames.Dependencies],
                _sharedSteps[StepNames.PushExport],
                _sharedSteps[StepNames.PushFiles],
                _sharedSteps[StepNames.PushToServer],
                _sharedSteps[StepNames.RunReport],
                _sharedSteps[StepNames.ReportFiles],
                _sharedSteps[StepNames.GetReport],
                _sharedSteps[StepNames.CleanReport]
                ]
        };


        // Wrapped in the Start and Complete steps, the remote site creates a restore point, then
        // receives and imports media before files, and publishes the package folder only after
        // both. Finalize, results and clean-up follow the publish.
        _sharedActions[ActionNames.PushImport] = new ProcessingAction(ActionNames.PushImport)
        {
            Steps = [
                _sharedSteps[Constants.ProcessSteps.Start],
                _sharedSteps[StepNames.CreateRestorePoint],
                _sharedSteps[StepNames.PushRequiredMedia],
                _sharedSteps[StepNames.PushRequiredInlineMedia],
                _sharedSteps[StepNames.PushImportMedia],
                _sharedSteps[StepNames.PushRequiredFiles],
                _sharedSteps[StepNames.PushImportFiles],
                _sharedSteps[StepNames.PushPublish],
                _sharedSteps[StepNames.PushFinalize],
                _sharedSteps[StepNames.PushGetResults],
                _sharedSteps[StepNames.PushClean],
                _sharedSteps[Constants.ProcessSteps.Complete]
                ]
        };
    }

    /// <inheritdoc/>
    public override List<IProcessingAction> GetActions(IProcessingBundle bundle)
    {
        // When the request or options are not the publisher types, nothing is toggled and the
        // enabled actions are returned as they currently stand.
        if (bundle is not { Request: PublisherProcessingRequest _ } ||
            bundle.Options is not PublisherProcessingOptions options)
        {
            return _actions
                .Where(x => x.Enabled)
                .ToList();
        }

        // A null server name is looked up as an empty string; if no server is found, the action
        // states are again left untouched.
        var server = ServerService.GetServer(options.Server ?? "", false);
        if (server == null)
        {
            return _actions
                .Where(x => x.Enabled)
                .ToList();
        }

        // These toggles change the shared _actions list itself, so each call overwrites the states
        // that the previous call set for these entries.
        _actions.EnableAction("import.language", ShouldShowVariants(server, options.Items.GetPrimaryItem()));
        // The "report" action stays on unless the server's publisher settings explicitly give a
        // different value.
        _actions.EnableAction("import.report", server.PublisherSettings.ValueOrDefault("report", true));

        // The restore point step is on only when PublisherOptions exists and CreateRestorePoint is
        // true; a missing options object turns it off.
        _actions.EnableStep(ActionNames.PushImport, StepNames.CreateRestorePoint, options.PublisherOptions?.CreateRestorePoint ?? false);

        var config = _actions
            .FirstOrDefault(x => x.Alias.InvariantEquals("import.config"));

        if (config != null)
        {
            // canSchedule is written only when an "import.config" action exists; otherwise
            // scheduling is not flagged at all.
            config.Properties["canSchedule"] = ShouldEnableScheduling(server, options.Items.GetPrimaryItem());
        }


        return _actions
            .Where(x => x.Enabled)
            .ToList();
    }

    /// <summary>
    ///  Gets a list of all the items to push.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushGetAllItems(IProcessingBundle bundle)
    {
        // Builds the action request from the bundle, applying the configured publisher options.
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);

        var itemsToPackage = request.Items.ToList();

        // The flag is appended to every item in the list, not just to the primary item.
        if (request.Options.IncludeContent)
        {
            // force dependency flags to ignore Children.
            itemsToPackage.AppendFlagsToAll(uSync.Core.Dependency.DependencyFlags.FullNodeCheck);
        }

        var result = await PublishService.GetAllItems(request.Id, itemsToPackage);
        
        // The step fails only when GetAllItems fails and the request includes no files of any
        // kind.
        if (!result.Success && request.Options.IncludeAnyFiles())
        {
            // we can ignore errors, if we are including files in the package.
            // some file-extension types, might not have tracker entries. 
            result.Success = true;
            result.Message = string.Empty;
        }

        // The step response is built from the result whether or not it succeeded; the Attempt only
        // records success or failure around it.
        return Attempt<IProcessingStepResponse>.If(result.Success, request.ToStepResponse(result.ToActionResult(request)));
    }

    /// <summary>
    ///  Calculate what dependencies we need to push along with our content.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushCalculate(IProcessingBundle bundle)
        => await ProcessStep(bundle, request => PublishService.GetDependencies(request));


    /// <summary>
    ///  Export the items that we are going to push to the remote server
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushExport(IProcessingBundle bundle)
        => await ProcessStep(bundle, request => PublishService.ExportItems(request));


    /// <summary>
    ///  Hash the files that we currently have; this is what we compare to when we walk around the site
    ///  to find files that we need.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushWebsiteFiles(IProcessingBundle bundle)
        => await ProcessStep(bundle, request => PublishService.HashFiles(request));

    /// <summary>
    ///  Push the export to the remote server.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushToServer(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        // The upload endpoint needs a server, so a request without one throws before anything is
        // packed.
        if (request.Server is null) throw new NullReferenceException(nameof(request.Server));

        // The request id is part of the endpoint, which ties the uploaded pack to this process on
        // the remote side.
        var endpoint = GetServerEndPoint(request.Server, "PushPack", request.Id);

        var publishRequest = request.ToPublishRequest(request.Callbacks);

        // The using block disposes the pack stream after the upload. A null stream skips the
        // upload, but the step still reports success.
        using (var stream = PublishService.PackExport(publishRequest))
        {
            if (stream != null)
            {
                // Progress is reported as a fixed step 1 of 2 before the upload starts.
                request.Callbacks?.Update?.Invoke("Uploading to server", 1, 2);
                await UploadFile(endpoint, stream, request.Callbacks);
            }
        }

        // The result is built with the same fixed arguments on every call, so reaching this line
        // always counts as success.
        return Attempt<IProcessingStepResponse>.Succeed(
            new PublisherActionResult(request.Id, true, true, false, false, "").ToStepResponse());
    }

    /// <summary>
    ///  Have the remote site to reporting on the pushed content.
    /// </summary>
    /// <remarks>
    ///  Content hasn't been pushed to the site yet, but if the option is set, we can have the remote site report on what the pushed content will do.
    ///  typically a more lightweight version of the items to push.
    /// </remarks>
    protected async Task<Attempt<IProcessingStepResponse>> PushRunReport(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ReportPackFolder");


    /// <summary>
    ///  Have the remote site check the files while reporting, and cache those. (this makes the final import faster, as we don't
    ///  have to hash the remote files again
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> PushReportWebsiteFiles(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ReportWebSiteFiles");


    /// <summary>
    ///  Get the report from the remote site
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> GetReport(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "GetReport");

    /// <summary>
    ///  Clean up the remote sites report folder
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> CleanReportFolder(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "CleanReportFolder");


    /// <summary>
    ///  Create the backup / restore point
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> CreateRestorePoint(IProcessingBundle bundle)
          => await RemoteProcessingStep(bundle, "CreateRestorePoint");

    /// <summary>
    /// Paging and response wrapping are left to ProcessStep; the media work itself is done in
    /// DoPushRequiredMedia.
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> PushRequiredMedia(IProcessingBundle bundle)
        => await ProcessStep(bundle, (request) => DoPushRequiredMedia(request));


    /// <summary>
    /// Same shape as the media step, but it sends inline media that is identified by strings rather
    /// than Guids.
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> PushRequiredInlineMedia(IProcessingBundle bundle)
        => await ProcessStep(bundle, (request) => DoPushRequiredInlineMedia(request));

    private async Task<Attempt<IProcessingStepResponse>> PushImportMedia(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        // The page size is the smaller of the two settings: for example, PageSize 50 with
        // MediaPageSize 10 gives pages of 10.
        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);

        // This passes the adjusted request rather than the bundle, so the reduced page size is
        // what reaches the remote ImportMedia call.
        return await RemoteProcessingStep(request, "ImportMedia");
    }

    private async Task<Attempt<IProcessingStepResponse>> PushRequiredFiles(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);

        // The remote "ListRequiredFiles" method supplies the file list; the upload and paging
        // happen in the overload below.
        var result = await PushRequiredFiles(request, "ListRequiredFiles");

        return Attempt<IProcessingStepResponse>.If(result.Success,
            result.ToStepResponse());
    }

    /// <summary>
    ///  Finally, import the required files unpacking them onto the disk.
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> PushImportFiles(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ImportFiles");

    /// <summary>
    ///  Finally, import the package folder
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> PushPublish(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ImportPackFolder");

    /// <summary>
    /// The remote "ImportFinalize" method runs after the package folder has been imported.
    /// </summary>
    private async Task<Attempt<IProcessingStepResponse>> PushFinalize(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ImportFinalize");

    private async Task<Attempt<IProcessingStepResponse>> PushGetResults(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "ImportResults");

    private async Task<Attempt<IProcessingStepResponse>> PushClean(IProcessingBundle bundle)
        => await RemoteProcessingStep(bundle, "Clean");

    /// <summary>
    /// Runs once per page. It asks the remote site for the media keys it needs, packs them with the
    /// current request and uploads the stream to the PushMedia endpoint for this request id.
    /// </summary>
    private async Task<PublisherActionResult> DoPushRequiredMedia(PublisherActionRequest request)
    {
        if (request.Server is null) throw new NullReferenceException("Server name is missing");

        // The smaller of the two page sizes is applied before the list call, so the remote list
        // request and the packing both use it.
        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);

        // The remote list is fetched again on every page call, so the item count is recomputed for
        // each page.
        var knownItems = await GetListRequest<Guid>(request, "ListRequiredMedia");

        var totalItemCount = knownItems.Count();
        var totalPages = request.ExpectedPageCount(totalItemCount);

        // An unknown server name throws KeyNotFoundException here; GetListRequest has already made
        // the same check and throws the same way.
        var server = ServerService.GetServer(request.Server, false) ?? throw new KeyNotFoundException($"Cannot find server {request.Server}");

        string listUrl;
        listUrl = PublisherStrategyBase.GetEndPointByUrl(server.Url, "PushMedia", request.Id);

        using (var stream = await PublishService.PackMediaAsync(request.ToPublishRequest(request.Callbacks), knownItems))
        {
            if (stream != null)
            {
                // PageNumber is shown plus one: page 0 of 3 is reported as "Page 1 of 3", with 1
                // and 3 as the progress numbers.
                request.Callbacks?.Update?.Invoke($"Uploading Media - Page {request.PageNumber + 1} of {totalPages}", request.PageNumber + 1, totalPages);

                await UploadFile(listUrl, stream, request.Callbacks);
            }
        }

        // The same completion flag goes into both the third and fifth arguments of the result.
        var complete = request.IsPagingComplete(totalItemCount);

        return new PublisherActionResult(request.Id, true, complete, false, complete, "");
    }

    /// <summary>
    /// Mirrors DoPushRequiredMedia, but uses string keys from "ListRequiredInlineMedia", packs them
    /// with PackInlineMedia and uploads them to the PushInlineMedia endpoint.
    /// </summary>
    private async Task<PublisherActionResult> DoPushRequiredInlineMedia(PublisherActionRequest request)
    {
        if (request.Server is null) throw new NullReferenceException("Server name is missing");

        request.PageSize = Math.Min(SyncPublishConfig.Options.PageSize, SyncPublishConfig.Options.MediaPageSize);

        var knownItems = await GetListRequest<string>(request, "ListRequiredInlineMedia");

        var totalItemCount = knownItems.Count();
        var totalPages = request.ExpectedPageCount(totalItemCount);

        var server = ServerService.GetServer(request.Server, false) ?? throw new KeyNotFoundException($"Cannot find server {request.Server}");

        string listUrl;
        listUrl = PublisherStrategyBase.GetEndPointByUrl(server.Url, "PushInlineMedia", request.Id);

        using (var stream = await PublishService.PackInlineMedia(request.ToPublishRequest(request.Callbacks), knownItems))
        {
            if (stream != null)
            {
                request.Callbacks?.Update?.Invoke($"Uploading Media - Page {request.PageNumber + 1} of {totalPages}", request.PageNumber + 1, totalPages);

                await UploadFile(listUrl, stream, request.Callbacks);
            }
        }

        var compelete = request.IsPagingComplete(totalItemCount);

        return new PublisherActionResult(request.Id, true, compelete, false, compelete, "");
    }

    /// <summary>
    /// Unlike the media methods, this keeps the request's own page size, and it takes the remote
    /// list method as a parameter.
    /// </summary>
    private async Task<PublisherActionResult> PushRequiredFiles(PublisherActionRequest request, string listMethod)
    {
        if (request.Server is null) throw new NullReferenceException("Server name is missing");

        var knownItems = await GetListRequest<string>(request, listMethod);

        var totalItemCount = knownItems.Count();
        var totalPages = request.ExpectedPageCount(totalItemCount);

        var server = ServerService.GetServer(request.Server, false) ?? throw new KeyNotFoundException($"Cannot find server {request.Server}");

        string listUrl;
        listUrl = PublisherStrategyBase.GetEndPointByUrl(server.Url, "PushFiles", request.Id);

        using (var stream = PublishService.PackWebsiteFiles(request.ToPublishRequest(request.Callbacks), knownItems))
        {
            if (stream != null)
            {
                // Two updates are sent in turn: a fixed step 1 of 2, then the page-based message
                // with page numbers counted from one.
                request.Callbacks?.Update?.Invoke("Uploading required files", 1, 2);
                request.Callbacks?.Update?.Invoke($"Uploading Required files - Page {request.PageNumber + 1} of {totalPages}", request.PageNumber + 1, totalPages);


                await UploadFile(listUrl, stream, request.Callbacks);
            }
        }

        // Here the fifth argument is always false, whereas the media methods pass the completion
        // flag in that position.
        return new PublisherActionResult(request.Id, true, request.IsPagingComplete(totalItemCount), false, false, "");
    }

    /// <summary>
    ///  Gets a list of items from the remote server (when it needs to tell us what it requires)
    /// </summary>
    private async Task<IEnumerable<TObject>> GetListRequest<TObject>(PublisherActionRequest request, string method)
    {
        // A request with no matching server throws KeyNotFoundException before any hub or HTTP
        // work starts.
        var server = ServerService.GetServer(request.Server, false)
            ?? throw new KeyNotFoundException($"Cannot find server {request.Server}");

        // This list endpoint has no request id in it, unlike the upload endpoints, so the request
        // body carries the context.
        var url = PublisherStrategyBase.GetEndPointByUrl(server.Url, method);

        // get the hub, in case we have progress updates to send along with this.
        var hub = await GetSignalRHub(server.Alias, method, request.Callbacks);
        try
        {
            using (var client = GetHMACClient())
            {
                // The hub connection id is sent as ClientId, and it is left empty when no hub
                // could be opened.
                request.ClientId = hub?.ConnectionId ?? string.Empty;

                var response = await client.PostOptionsAsync(url, request);
                // The remote response is checked before the list is read from it.
                await response.EnsureRemoteResponse();
                return await response.GetListResponse<TObject>();
            }
        }
        finally
        {
            // The hub is disposed even when the HTTP call or the response check throws.
            if (hub != null)
            {
                await hub.DisposeAsync();
            }
        }
    }
}
