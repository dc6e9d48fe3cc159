/*
 * Serves the receiving end of a publish or pull between servers, with every action behind the
 * "uSyncPublisherAuth" scheme. Most actions turn the posted PublisherActionRequest into a
 * SyncPublishRequest through SyncPublishRequestMapping, attach SignalR progress callbacks for the
 * caller's ClientId, and hand the work to SyncPublishService. A push uploads a zip into a pack
 * folder keyed by a Guid, report and import steps then work on that folder, and Clean fires the
 * completion notification and removes it. Pull actions export from this server and return zip
 * bytes. Browser actions return folder and entity views with absolute URLs built from this
 * request's host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

using Umbraco.Cms.Api.Common.Filters;
using Umbraco.Cms.Web.Common.Routing;

using uSync.BackOffice;
using uSync.BackOffice.Hubs;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Licencing;
using uSync.Expansions.Core.Physical;
using uSync.Expansions.Core.Restore;
using uSync.Expansions.Core.Restore.Strategies.Models;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Filters;
using uSync.Publisher.Models;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Processor;

namespace uSync.Publisher.Controllers;

/// <summary>
///  API controller that takes API calls from <see cref="uSyncRequestApiController"/>
/// </summary>
[BackOfficeRoute("uSyncReceive/uSyncReceiveApi")]
[JsonOptionsName("BackOffice")]
[PublisherException]
public class uSyncReceiveApiController : Controller
{
    /// <summary>
    /// All dependencies are read-only and the controller stores nothing between requests, so the
    /// pack Guid sent with each call is the only thing linking upload, report, import and clean
    /// calls for one publish.
    /// </summary>
    private readonly ILogger<uSyncReceiveApiController> _logger;
    private readonly SyncPublishConfigService _publishConfig;
    private readonly SyncPublishService _publishService;
    private readonly SyncPackFileService _packFileService;
    private readonly CompleteManager _completeManager;
    private readonly SyncItemBrowserService _browserService;
    private readonly IHubContext<SyncHub> _hubContext;
    private readonly LicenceManager _licenceManager;
    private readonly PublisherProcessor _publisherProcessor;

    /// <summary>
    /// Takes its collaborators by dependency injection and only stores them, so constructing the
    /// controller does no work.
    /// </summary>
    public uSyncReceiveApiController(
        ILogger<uSyncReceiveApiController> logger,
        SyncItemBrowserService browserService,
        SyncPublishService publishService,
        SyncPackFileService packFileService,
        SyncPublishConfigService publishConfigService,
        IHubContext<SyncHub> hubContext,
        CompleteManager completeManager,
        LicenceManager licenceManager,
        PublisherProcessor publisherProcessor)
    {
        _logger = logger;
        _hubContext = hubContext;
        _browserService = browserService;
        _publishService = publishService;
        _packFileService = packFileService;
        _publishConfig = publishConfigService;
        _completeManager = completeManager;
        _licenceManager = licenceManager;
        _publisherProcessor = publisherProcessor;
    }

    #region check for publisher state

    /// <summary>
    ///  quick check to see if publishing is enabled on the receiving server.
    /// </summary>
    /// <remarks>
    ///  we mostly call this to verify we have the right URL, if we get a 401 then
    ///  the keys are wrong.
    /// </remarks>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpGet("Enabled")]
    public int Enabled()
    {
        // A failed product check returns -2 before the incoming setting is even read, so callers
        // can tell a product-validity problem from a disabled server.
        if (!_completeManager.IsValid("publisher", uSyncPublisher.AppVersion))
            return -2;

        // Returns 2 when incoming publishing is on and -1 when it is off; with a valid product and
        // IncomingEnabled false the caller gets -1.
        return _publishConfig.Options.IncomingEnabled
            ? 2
            : -1;
    }
    #endregion

    #region packing


    /// <summary>
    ///  Figure out what we need to pack on this server.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PackFolders")]
    public IEnumerable<string> PackFolders([FromBody] PublisherActionRequest options)
        => _publishService.GetHandlerFolders(SyncPublishRequestMapping.ToPublishRequest(options, null));

    /// <summary>
    ///  Report a set of items that we are going to import.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ReportPackFolder")]
    public Task<SyncPublishResponse> ReportPackFolder([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ReportChanges);

    /// <summary>
    /// Like the other report steps, this goes through DoPublisherStep, which checks the server is
    /// enabled and logs the step alias, step index and page number if the step fails.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ReportWebSiteFiles")]
    public Task<SyncPublishResponse> ReportWebSiteFiles([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ReportWebsiteFileChanges);

    /// <summary>
    /// Reports changes to system files, using the same paged step wrapper as the website file
    /// report.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ReportSystemFiles")]
    public Task<SyncPublishResponse> ReportSystemFiles([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ReportSystemChanges);

    /// <summary>
    /// Returns the report actions gathered by the earlier report steps for this request's pack.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("GetReport")]
    public Task<SyncPublishResponse> GetReport([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.GetReportActions);

    /// <summary>
    ///  clean up the report folder.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("CleanReportFolder")]
    public async Task<SyncPublishResponse> CleanReportFolder([FromBody] PublisherActionRequest options)
        => new SyncPublishResponse()
        {
            Id = options.Id,
            Success = await CleanReportFolder(options.Id),
            AllPagesProcessed = true
        };

    /// <summary>
    /// Returns true in both branches, so the caller's Success does not depend on whether the folder
    /// was cleaned.
    /// </summary>
    private async Task<bool> CleanReportFolder(Guid id)
    {
        // check if the clean reports setting is set to false, this allows debuging on installs by not cleaing the
        // reports folder out after the report.
        if (_publishConfig.Options.CleanReports)
        {
            // Awaited before returning so the reported folder for this id has been cleaned by the
            // time the response is sent.
            await _publishService.CleanReportedFolder(id);
            return true;
        }

        // With CleanReports off the report folder is left in place and the call still reports
        // success.
        return true;
    }

    /// <summary>
    ///  process a pack on the receiving server.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ReportPack")]
    public async Task<IEnumerable<uSyncAction>> ReportPack([FromBody] PublisherActionRequest options)
    {
        // Runs all three report passes in one call, unlike the paged ReportPackFolder,
        // ReportWebSiteFiles and ReportSystemFiles actions.
        try
        {
            // Throws NotSupportedException when incoming publishing is off or the product check
            // fails; the catch below logs that as a warning and rethrows.
            EnsureEnabled();

            var hubClient = new HubClientService(_hubContext, options.ClientId);

            // The same request object, with its progress callbacks, is shared by the three report
            // passes below.
            var request = SyncPublishRequestMapping.ToPublishRequest(options, hubClient?.Callbacks());

            var actions = new List<uSyncAction>();
            // The order of the passes fixes the order of the returned list: item changes first,
            // then website files, then system files.
            actions.AddRange((await _publishService.ReportChanges(request)).Actions);
            actions.AddRange((await _publishService.ReportWebsiteFileChanges(request)).Actions);
            actions.AddRange((await _publishService.ReportSystemChanges(request)).Actions);

            // cleaning the folder will remove the prepared pages
            if (_publishConfig.Options.CleanReports)
            {
                // Runs only after all three reports have been read, because cleaning removes the
                // prepared pages they depend on.
                await _publishService.CleanReportedFolder(options.Id);
            }

            return actions;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace, before the exception is
            // rethrown to the caller.
            _logger.LogWarning("ReportPack Error: {id} {ex}", options.Id, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds a restore point on this server through the processor pipeline rather than through
    /// SyncPublishService.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("CreateRestorePoint")]
    public async Task<SyncPublishResponse> CreateRestorePoint([FromBody] PublisherActionRequest options)
    {
        // Writing these keys into AdditionalData overwrites any "processor" or "strategy" value
        // the caller sent, so this endpoint always runs the create strategy of the restore points
        // pipeline.
        options.AdditionalData["processor"] = "restorePointsPipeline";
        // Selects the create strategy, not a restore, for the pipeline named above.
        options.AdditionalData["strategy"] = uSyncRestorePoints.Strategies.Create;

        // Records Publisher as the source and keeps the requesting user from the options, so the
        // restore point can be traced to the remote request.
        var restoreOptions = new RestorePointProcessingOptions
        {
            Title = $"Restore Point Created by Remote Server",
            Source = "Publisher",
            User = options.User,
        };

        // The processor receives both the edited options and the restore settings and builds the
        // response itself.
        return await _publisherProcessor.Process(options, restoreOptions);
    }

    #endregion

    #region import

    /// <summary>
    ///  import a set of actions now.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportPack")]
    public async Task<IEnumerable<uSyncAction>> ImportPack([FromBody] PublisherActionRequest options)
    {
        // Imports a whole pack in one call, as a single-request alternative to the separate
        // ImportMedia, ImportFiles, ImportPackFolder and ImportFinalize steps.
        try
        {

            // Runs inside the try, so a disabled server is logged as an error here before the
            // exception is rethrown.
            EnsureEnabled();
            var hubClient = new HubClientService(_hubContext, options.ClientId);
            var request = SyncPublishRequestMapping.ToPublishRequest(options, hubClient?.Callbacks());

            var actions = new List<uSyncAction>();

            // Media and website files are imported before items so the items can reference them,
            // and finalize runs last over what was imported.
            actions.AddRange((await _publishService.ImportMedia(request)).Actions);
            actions.AddRange((await _publishService.ImportWebsiteFiles(request)).Actions);
            actions.AddRange((await _publishService.ImportItems(request)).Actions);
            actions.AddRange((await _publishService.ImportFinalize(request)).Actions);

            return actions;
        }
        catch (Exception ex)
        {
            // The full exception is logged and then rethrown, so the caller still sees the
            // failure.
            _logger.LogError(ex, "Error: ImportPack");
            throw;
        }
    }

    /// <summary>
    /// Imports the items of the unpacked pack, one page at a time through DoPublisherStep.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportPackFolder")]
    public Task<SyncPublishResponse> ImportPackFolder([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ImportItems);

    /// <summary>
    /// Does no work and does not check the enabled state; it always answers success with
    /// AllPagesProcessed set, so a caller that runs a second pass finishes it at once.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportPackSecondPass")]
    public SyncPublishResponse ImportPackSecondPass([FromBody] PublisherActionRequest options)
        => new SyncPublishResponse(options.Id, true) { AllPagesProcessed = true };


    /// <summary>
    /// Final import step, run after the items have been imported.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportFinalize")]
    public Task<SyncPublishResponse> ImportFinalize([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ImportFinalize);

    /// <summary>
    /// Imports the media that was pushed into the pack folder.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportMedia")]
    public Task<SyncPublishResponse> ImportMedia([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ImportMedia);

    /// <summary>
    /// Imports the website files that were pushed into the pack folder.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportFiles")]
    public Task<SyncPublishResponse> ImportFiles([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.ImportWebsiteFiles);

    /// <summary>
    /// Returns the results gathered during the import steps for this pack.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ImportResults")]
    public Task<SyncPublishResponse> ImportResults([FromBody] PublisherActionRequest options)
        => DoPublisherStep(options, _publishService.GetImportResults);

    /// <summary>
    /// Shared wrapper for the paged publish steps: check the server is enabled, build the request
    /// with progress callbacks, run the given service method, and log the failure with step
    /// context.
    /// </summary>
    private async Task<SyncPublishResponse> DoPublisherStep(
        PublisherActionRequest options,
        Func<SyncPublishRequest, Task<SyncPublishResponse>> action)
    {

        // Called outside the try, so a disabled server throws to the caller without the step log
        // entry below.
        EnsureEnabled();

        try
        {
            var hubClient = new HubClientService(_hubContext, options.ClientId);
            var request = SyncPublishRequestMapping.ToPublishRequest(options, hubClient?.Callbacks());

            // The delegate is one of the SyncPublishService methods passed in by the public
            // actions, for example ReportChanges or ImportItems.
            var result = await action(request);
            // A null result becomes an EntryPointNotFoundException, which the catch below logs
            // with the step alias, index and page before rethrowing.
            return result ?? throw new EntryPointNotFoundException(nameof(action));
        }
        catch (Exception ex)
        {
            // The alias, step index and page number let a failure be matched to the exact page of
            // the exact step the sending server asked for.
            _logger.LogError(ex, "Fail on Publisher Step: {alias} {stepIndex} {pageNumber}", options.ActionAlias, options.StepIndex, options.PageNumber);
            throw;
        }
    }


    /// <summary>
    /// Returns the keys of media this server needs for the pack, which tells the sender what to
    /// send through PushMedia.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ListRequiredMedia")]
    public async Task<IEnumerable<Guid>> ListRequiredMedia([FromBody] PublisherActionRequest options)
    {
        try
        {
            EnsureEnabled();
            var hubClient = new HubClientService(_hubContext, options.ClientId);
            var request = SyncPublishRequestMapping.ToPublishRequest(options, hubClient?.Callbacks());

            // The service works out the required media keys from the request's pack data.
            return await _publishService.GetRequiredMediaKeys(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error: GetMediaUpdates");
            throw;
        }
    }

    /// <summary>
    /// Returns the inline media this server needs, as strings rather than Guid keys, to be sent
    /// through PushInlineMedia.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ListRequiredInlineMedia")]
    public async Task<IEnumerable<string>> ListRequiredInlineMedia([FromBody] PublisherActionRequest options)
    {
        try
        {
            EnsureEnabled();
            var hubClient = new HubClientService(_hubContext, options.ClientId);
            var request = SyncPublishRequestMapping.ToPublishRequest(options, hubClient?.Callbacks());

            return await _publishService.GetRequiredInlineMedia(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error: ListRequiredInlineMedia");
            throw;
        }
    }

    /// <summary>
    /// Lists the website and system files this server needs, which the sender can upload through
    /// PushFiles.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("ListRequiredFiles")]
    public async Task<IEnumerable<string>> ListRequiredFiles([FromBody] PublisherActionRequest options)
    {
        try
        {
            EnsureEnabled();
            // Mapped without hub callbacks, so this call sends no progress updates to a client.
            var request = SyncPublishRequestMapping.ToPublishRequest(options, null);

            // ToList copies the website file names so the system file names can be appended,
            // giving website files first and system files after.
            var files = (await _publishService.GetRequiredWebsiteFileNames(request)).ToList();
            files.AddRange(await _publishService.GetRequiredSystemFileNames(request));
            return files;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetChangedFiles");
            throw;
        }
    }


    /// <summary>
    ///  extracts a .ZIP upload we get from the request.
    /// </summary>
    private async Task<Guid> GetFileFromRequest(bool allowBlankGuid)
    {
        // Shared path for the Push actions: check the server is enabled, require a multipart body,
        // resolve the pack id, save the uploaded zip into that pack's folder and unpack it.
        try
        {
            EnsureEnabled();

            // Rejects a body that is not multipart before anything is read or written to disk.
            this.Request.EnsureMultiPartRequest();

            // Returns Guid.Empty when neither the "id" query value nor the last URL segment holds
            // an id.
            var id = GetIdFromRequest();

            // Only a new pack may start without an id: PushPack gets a fresh Guid, while the
            // media, inline media and file pushes must name an existing pack and throw here.
            if (id == Guid.Empty)
            {
                if (allowBlankGuid) id = Guid.NewGuid();
                else throw new ArgumentException("No Pack Id value passed");
            }

            // Get folder where pack is saved
            var folder = _publishService.GetPackFolderPath(id, allowBlankGuid);

            // get the file we want to extract, this will be a pack.zip
            var packFile = await GetFileFromRequest(folder);

            // unpack the file (pack.zip)
            _packFileService.UnpackExport(packFile);

            // The id is returned so the sender can use it in the report, import and clean calls
            // that follow.
            return id;
        }
        catch (Exception ex)
        {
            // Logs the request path, which can carry the pack id, then rethrows.
            _logger.LogError(ex, "GetFileFromRequest Fail {path}", this.Request.Path.Value);
            throw;
        }
    }

    /// <summary>
    ///  the pack ID we have can come from two places,
    ///  different apis etc set it in the Query (or form), but uSync
    ///  sets it on the URL
    /// </summary>
    private Guid GetIdFromRequest()
    {
        // A value in the "id" query string takes priority over the URL; a value that is not a Guid
        // makes Guid.Parse throw below.
        var idQuery = this.Request.Query["id"].ToString();
        if (string.IsNullOrWhiteSpace(idQuery))
        {
            // its probably on the end of this url.
            idQuery = this.Request.Path.Value?.Split('/').Last();
            // Setting the value to null when it is not a Guid lets the action name fall through to
            // Guid.Empty instead of failing in Guid.Parse.
            if (!Guid.TryParse(idQuery, out _)) idQuery = null; // no id there either (the action name)
        }

        if (!string.IsNullOrWhiteSpace(idQuery))
            return Guid.Parse(idQuery);

        // Guid.Empty tells GetFileFromRequest that no id was given.
        return Guid.Empty;
    }

    /// <summary>
    ///  receive an uploaded pack and unpack it on this server.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [DisableFormValueModelBinding]
    [HttpPost("PushPack")]
    public async Task<Guid> PushPack()
    {
        // this creates a new id if we are pushing a pack without an ID set.
        return await GetFileFromRequest(allowBlankGuid: true);
    }

    /// <summary>
    ///  receive uploaded media for an existing pack.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [DisableFormValueModelBinding]
    [HttpPost("PushMedia")]
    public async Task<Guid> PushMedia()
    {
        // allowBlankGuid is false, so the media must be for a pack that was already pushed and
        // named by id.
        return await GetFileFromRequest(allowBlankGuid: false);
    }

    /// <summary>
    ///  receive uploaded inline media for an existing pack.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [DisableFormValueModelBinding]
    [HttpPost("PushInlineMedia")]
    public async Task<Guid> PushInlineMedia()
    {
        // Requires the id of an existing pack, in the same way as PushMedia.
        return await GetFileFromRequest(allowBlankGuid: false);
    }

    /// <summary>
    ///  receive uploaded files for an existing pack.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PushFiles")]
    public async Task<Guid> PushFiles()
    {
        // Requires the id of an existing pack; the uploaded zip is unpacked into that pack's
        // folder.
        return await GetFileFromRequest(allowBlankGuid: false);
    }

    /// <summary>
    ///  Clean up the 'folder' of downloaded stuff etc, need to have a 'post import' for the media type as well maybe?.
    ///  
    ///  can also be used to remove an imported 'pack' this will also trigger the complete event
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("Clean")]
    public async Task<SyncPublishResponse> Clean([FromBody] PublisherActionRequest options)
    {
        // The completed notification is fired before the folder is removed.
        await _publishService.FireCompletedNotification(options);

        // Success comes from Clean(Guid), which returns true even when removing the folder failed.
        return new SyncPublishResponse()
        {
            Id = options.Id,
            Success = Clean(options.Id),
            AllPagesProcessed = true
        };
    }

    /// <summary>
    /// A failure to remove the folder is logged as a warning and swallowed, so Clean never fails
    /// the call over leftover files.
    /// </summary>
    private bool Clean(Guid id)
    {
        try
        {
            _publishService.CleanFolder(id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clean");
        }

        // Always true, because the only failure path above is caught and logged.
        return true;
    }
    #endregion

    #region Pull

    /// <summary>
    ///  get all the items from the server
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullGetItems")]
    public async Task<SyncPublishResponse> PullGetItems([FromBody] PublisherActionRequest request)
    {
        // Gathers the requested items from this server for a pull, identified by the request's
        // pack id.
        var response = await _publishService.GetAllItems(request.Id, request.Items);

        // When the item lookup fails but the options ask for any files, the response is turned
        // into a success with no message, so a pull of files alone is not stopped by a failed item
        // lookup.
        if (!response.Success && request.Options.IncludeAnyFiles())
        {
            response.Success = true;
            response.Message = string.Empty;
        }

        return response;
    }

    /// <summary>
    ///  Step 1
    ///  connect to the remote server, get a list of all the changes that it thinks we need to 
    ///  process.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullCalculate")]
    public async Task<SyncPublishResponse> PullCalculate([FromBody] PublisherActionRequest request)
    {
        try
        {
            // Adds the option flags to the item list before mapping, so the dependency calculation
            // sees them on the items.
            request.Items = request.Options.AddFlagsToItems(request.Items);

            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Returns the dependencies, meaning what the pulling server will need to process.
            return await _publishService.GetDependencies(publisherRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error During: PullCalculate {ex.message}", ex.Message);
            throw;
        }
    }


    /// <summary>
    /// Step 2 
    /// ask the server to export some items (craete the pack.zip etc on the server)
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullExport")]
    public async Task<SyncPublishResponse> PullExport([FromBody] PublisherActionRequest request)
    {
        try
        {
            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Builds the export pack on this server; PullFetch returns it later.
            return await _publishService.ExportItems(publisherRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error During: PullExport {ex.message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    ///  Hash server side files files.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullExportFiles")]
    public async Task<SyncPublishResponse> PullExportFiles([FromBody] PublisherActionRequest request)
    {
        try
        {
            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Hashes the website files on this server so the puller can work out which files
            // differ.
            return await _publishService.HashFiles(publisherRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error During: PullExportFiles {ex.message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Same flow as PullExportFiles, but hashes system files.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullExportSystem")]
    public async Task<SyncPublishResponse> PullExportSystem([FromBody] PublisherActionRequest request)
    {
        try
        {
            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Hashes the system files on this server for the pull comparison.
            return await _publishService.HashSystemFiles(publisherRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error During: PullExportFiles {ex.message}", ex.Message);
            throw;
        }
    }


    /// <summary>
    /// Step 3
    /// Return the exported pack.zip from the remote server.
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullFetch")]
    public IActionResult PullFetch([FromBody] PublisherActionRequest request)
    {
        try
        {
            // Mapped without callbacks, so fetching the pack sends no progress updates.
            var publishRequest = SyncPublishRequestMapping.ToPublishRequest(request, null);
            // The using disposes the stream after ReturnZipFile has copied its bytes into the
            // result.
            using (var stream = _publishService.PackExport(publishRequest))
            {
                if (stream != null)
                {
                    // The zip bytes are sent with the download name "pull.zip".
                    return ReturnZipFile(stream, "pull");
                }
            }

            // A null stream means no export pack could be read for this id; the warning is logged
            // and the method ends in the FileLoadException below.
            _logger.LogWarning("Unable to get stream for request: {id}", request.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error During: PullExportFiles {ex.message}", ex.Message);
        }

        // Reached on a null stream or after a logged error, so the caller gets a FileLoadException
        // in place of an empty file.
        throw new FileLoadException();
    }

    /// <summary>
    ///  Step 4 - Pull Media
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullMedia")]
    public async Task<IActionResult> PullMedia([FromBody] PublisherActionListRequest<Guid> request)
    {
        try
        {
            EnsureEnabled();

            // A null or empty key list returns 200 with no body, without building a zip.
            if (request.Values is null || request.Values.Count == 0)
            {
                return Ok();
            }

            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Packs only the media whose keys were listed and reads the result into memory; the
            // using disposes that stream after its bytes are copied.
            using (var stream = await _publishService.PackMediaAsync(publisherRequest, request.Values))
            {
                if (stream != null)
                {
                    // Named "media.zip" for the caller.
                    return ReturnZipFile(stream, "media");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PullMedia");
            throw;
        }

        // Reached when the media stream is null; the caller gets a FileLoadException.
        throw new FileLoadException();
    }

    /// <summary>
    ///  Step 4 - Pull Inline Media
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullInlineMedia")]
    public async Task<IActionResult> PullInlineMedia([FromBody] PublisherActionListRequest<string> request)
    {
        try
        {
            EnsureEnabled();

            // With nothing requested the call returns 200 with no body.
            if (request.Values is null || request.Values.Count == 0)
            {
                return Ok();
            }

            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Packs the listed inline media values and returns them as "media.zip", the same
            // download name as PullMedia.
            using (var stream = await _publishService.PackInlineMedia(publisherRequest, request.Values))
            {
                if (stream is not null)
                {
                    return ReturnZipFile(stream, "media");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PullMedia");
            throw;
        }

        throw new FileLoadException();
    }

    /// <summary>
    ///  Step 4 - Pull Files
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("PullFiles")]
    public IActionResult PullFiles([FromBody] PublisherActionListRequest<string> request)
    {
        try
        {
            EnsureEnabled();

            // A null or empty file list returns 200 with no body and builds no zip.
            if (request.Values is null || request.Values.Count == 0)
            {
                return Ok();
            }

            var hubClient = new HubClientService(_hubContext, request.ClientId);
            var publisherRequest = SyncPublishRequestMapping.ToPublishRequest(request, hubClient?.Callbacks());

            // Packs the named website files synchronously; a null stream leads to the
            // FileLoadException below.
            using (var stream = _publishService.PackWebsiteFiles(publisherRequest, request.Values))
            {
                if (stream is not null)
                {
                    return ReturnZipFile(stream, "files");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PullFiles");
            throw;
        }

        throw new FileLoadException();
    }

    /// <summary>
    /// return the first file from a request.
    /// </summary>
    /// <remarks>
    /// this one does not use the model binder, because the model binder, tries to set
    /// the values of the form -  where we just want the file name so we can use the uploaded
    /// file.
    /// </remarks>
    private async Task<string> GetFileFromRequest(string folder)
    {
        // Check if the content type is multipart/form-data
        if (!Request.HasFormContentType ||
            !Microsoft.Net.Http.Headers.MediaTypeHeaderValue.TryParse(Request.ContentType, out var mediaTypeHeader) ||
            string.IsNullOrEmpty(mediaTypeHeader.MediaType.Value))
        {
            // A body without a parseable form content type yields an empty path rather than an
            // exception.
            return string.Empty;
        }

        // Rewind the body if possible
        if (Request.Body.CanSeek)
        {
            // Rewinds the body when the stream allows it, so any earlier read does not make the
            // multipart reader start mid-stream.
            Request.Body.Seek(0, SeekOrigin.Begin);
        }

        // Create the multipart reader
        var boundary = mediaTypeHeader.Boundary.Value?.Trim('"') ?? string.Empty;
        // Trims surrounding quotes from the boundary, so boundary="abc" becomes abc; a blank
        // boundary yields an empty path.
        if (string.IsNullOrWhiteSpace(boundary))
        {
            return string.Empty;
        }

        // Reads the body section by section as a stream, so the upload is never loaded into memory
        // as a whole.
        var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary, Request.Body);
        var section = await reader.ReadNextSectionAsync();

        // Iterate through the sections
        while (section is not null)
        {
            // Extract content disposition information
            if (Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
            {
                // Only a form-data section with a file name counts as the upload; plain form
                // fields are skipped.
                if (contentDisposition is not null)
                {
                    // Check if it's a file upload
                    if (contentDisposition.DispositionType.Equals("form-data") &&
                        !string.IsNullOrEmpty(contentDisposition.FileName.Value))
                    {
                        // Random file name to save
                        var fileName = Path.GetRandomFileName() + Path.GetExtension(contentDisposition.FileName.Value);

                        // Full save path
                        var savePath = Path.Combine(folder, fileName);

                        // Save the file
                        using (var targetStream = System.IO.File.Create(savePath))
                        {
                            // Copies the section straight to disk; the using closes the file
                            // before its path is returned for unpacking.
                            await section.Body.CopyToAsync(targetStream);
                        }

                        // Only the first file section is saved; any later sections are not read.
                        return savePath;
                    }
                }
            }

            // Read the next section
            section = await reader.ReadNextSectionAsync();
        }

        // An empty string means no file section was found in the body.
        return string.Empty;
    }

    /// <summary>
    ///  send the memory stream as a zip file.
    /// </summary>
    private FileContentResult ReturnZipFile(MemoryStream stream, string name)
    {
        // The "pull", "media" and "files" names become "pull.zip", "media.zip" and "files.zip" in
        // the download header.
        var fileName = name + ".zip";
        // ToArray copies the whole buffer whatever the stream position, so the caller need not
        // rewind the stream.
        return File(stream.ToArray(), "application/x-zip-compressed", fileName);
    }

    /// <summary>
    /// Gate used by the push, import, report and list actions; it throws NotSupportedException
    /// rather than returning a flag, so callers stop at the first failed check.
    /// </summary>
    private void EnsureEnabled()
    {
        // The IncomingEnabled setting is checked first, so a server with incoming publishing off
        // fails without the licence check.
        if (!_publishConfig.Options.IncomingEnabled)
        {
            throw new NotSupportedException();
        }

        // Blocks on the async licence check so this method can stay synchronous.
        var validMode = _licenceManager.IsValidAsync("publisher", uSyncPublisher.SysVersion).Result;
        if (!validMode)
        {
            throw new NotSupportedException();
        }
    }

    #endregion

    #region Browser

    /// <summary>
    /// Lists a page of media folders for the remote browser, starting at page 1 when none is given.
    /// </summary>
    [HttpGet("GetMediaFolders")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public uSyncItemFolder GetMediaFolders(Guid id, int page = 1)
    {
        // This domain ends with a slash and is passed to the service, while the content actions
        // below append LocalUrl to a domain without one.
        var domain = $"{Request.Scheme}://{Request.Host}/";
        return _browserService.GetMediaFolders(id, domain, page);
    }

    /// <summary>
    /// Lists a page of content folders and gives each folder an absolute URL on this server.
    /// </summary>
    [HttpGet("GetContentFolders")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public uSyncItemFolder GetContentFolders(Guid id, int page = 1)
    {
        var folder = _browserService.GetContentFolders(id, page);
        var domain = $"{Request.Scheme}://{Request.Host}";

        foreach (var remoteEntity in folder.Folders)
        {
            remoteEntity.RemoteUrl = domain + remoteEntity.LocalUrl;
        }

        return folder;
    }

    /// <summary>
    /// Returns one content entity with its URL made absolute for this server.
    /// </summary>
    [HttpGet("GetContentEntity")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public uSyncEntityView GetContentEntity(Guid id)
    {
        var domain = $"{Request.Scheme}://{Request.Host}";
        var entity = _browserService.GetContentEntity(id);
        // Builds RemoteUrl by the same scheme-and-host joining as the content folders.
        entity.RemoteUrl = domain + entity.LocalUrl;
        return entity;
    }

    /// <summary>
    /// Returns one media entity; the domain is given to the service and also prefixed to its
    /// LocalUrl.
    /// </summary>
    [HttpGet("GetMediaEntity")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public uSyncEntityView GetMediaEntity(Guid id)
    {
        var domain = $"{Request.Scheme}://{Request.Host}";
        // The service gets the domain without a trailing slash here, unlike GetMediaFolders.
        var entity = _browserService.GetMediaEntity(id, domain);
        entity.RemoteUrl = domain + entity.LocalUrl;
        return entity;
    }

    /// <summary>
    /// Returns the content items for the requested UDIs as XML text with status 200, rather than as
    /// JSON.
    /// </summary>
    [HttpPost("GetContentItems")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public async Task<IActionResult> GetContentItems([FromBody] BrowserCheckRequest request)
        => new ContentResult
        {
            Content = (await _browserService.GetContentItemsAsync(request.Udis)).ToString(),
            ContentType = "text/xml",
            StatusCode = StatusCodes.Status200OK
        };



    /// <summary>
    /// Same as GetContentItems, but for media items.
    /// </summary>
    [HttpPost("GetMediaItems")]
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    public async Task<IActionResult> GetMediaItems([FromBody] BrowserCheckRequest request)
    => new ContentResult
    {
        Content = (await _browserService.GetMediaItemsAsync(request.Udis)).ToString(),
        ContentType = "text/xml",
        StatusCode = StatusCodes.Status200OK
    };

    #endregion

}
