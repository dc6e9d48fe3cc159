/*
 * Runs each server-side step of a publish by turning a SyncPublishRequest into a pack request and
 * handing it to the item, dependency, pack or pack-file service. Every step works in one folder,
 * _receiveRoot plus the publish id, so all calls in one publish must use the same id for a step to
 * find the files left there by earlier steps. The steps are: collecting items and dependencies,
 * exporting, hashing site and system files, reporting changes, building and unpacking zip streams,
 * importing media, files and items, finalizing, reading results and cleaning up. Most steps add
 * the fixed "Publisher" handler set, and import steps also pass the publish options; the results
 * come back mapped to a SyncPublishResponse.
 */
using Microsoft.Extensions.Logging;

using uSync.Expansions.Core;
using uSync.BackOffice.Services;
using uSync.Core.Dependency;
using uSync.Core.Serialization;
using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;
using uSync.Expansions.Core.Services;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Notifications;

using Umbraco.Cms.Core.Hosting;

namespace uSync.Publisher.Services;

/// <summary>
/// Holds no per-request state; only the root path and handler set are fixed at construction.
/// </summary>
public class SyncPublishService
{
    /// <summary>
    ///  ROOT folder for uSync temp stuff
    /// </summary>
    private readonly string _receiveRoot;

    /// <summary>
    ///  Handler set we are loading
    /// </summary>
    private readonly string _handlerSet;

    private readonly SyncPublishConfigService _publishConfig;
    private readonly SyncPackService _syncPackService;
    private readonly SyncPackFileService _packFileService;
    private readonly ISyncFileService _syncFileService;
    private readonly SyncItemService _syncItemService;
    private readonly SyncDependencyService _syncDependencyService;

    private readonly ILogger<SyncPublishService> _logger;
    private readonly Umbraco.Cms.Core.Events.IEventAggregator _eventAggregator;

    public SyncPublishService(
        IHostingEnvironment hostingEnvironment,
        SyncPublishConfigService publishConfigService,
        SyncItemService syncItemService,
        SyncDependencyService syncDependencyService,
        SyncPackService syncPackService,
        SyncPackFileService packFileService,
        ISyncFileService syncFileService,
        ILogger<SyncPublishService> logger,
        Umbraco.Cms.Core.Events.IEventAggregator eventAggregator)
    {
        _publishConfig = publishConfigService;

        _syncItemService = syncItemService;
        _syncDependencyService = syncDependencyService;
        _packFileService = packFileService;
        _syncPackService = syncPackService;
        _syncFileService = syncFileService;

        // Passed to ToPackRequest by the item, report and import steps; the media-key,
        // inline-media and file-name lookups use the overload without a handler set.
        _handlerSet = "Publisher";
        _logger = logger;

        // GetFullPath normalises the temp path, resolving a relative LocalTempPath against the
        // process's current directory, so every pack folder below it is absolute.
        _receiveRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(hostingEnvironment.LocalTempPath, "uSync", "receive"));

        _eventAggregator = eventAggregator;

    }

    /// <summary>
    /// Expands the requested items through SyncItemService and saves the expanded list into the
    /// pack folder before replying. An empty expansion gives Success false with "Nothing found to
    /// sync". AllPagesProcessed is always true, because all items are handled in this one call.
    /// </summary>
    public async Task<SyncPublishResponse> GetAllItems(Guid id, IEnumerable<SyncItem> items)
    {
        var folder = GetPackFolderPath(id);

        var allItems = await _syncItemService.GetAllItems(items);

        await _packFileService.SaveSyncItemsAsync(folder, allItems);

        var success = allItems.Any();

        return new SyncPublishResponse(id)
        {
            AllPagesProcessed = true,
            Success = success,
            Message = success ? string.Empty : "Nothing found to sync",
            Items = allItems
        };
    }

    /// <summary>
    /// Unlike most steps, the response mapping here and in ExportItems receives the whole request
    /// rather than only its Id.
    /// </summary>
    public async Task<SyncPublishResponse> GetDependencies(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        var packResponse = await _syncDependencyService.GetDependenciesAsync(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(packResponse, request);
    }

    /// <summary>
    /// Writes the exported items into the pack folder for the id through SyncPackService.
    /// </summary>
    public async Task<SyncPublishResponse> ExportItems(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        var packResponse = await _syncPackService.ExportItemsAsync(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(packResponse, request);
    }

    /// <summary>
    /// Hashes files relative to the site root "~/", adding each configured additional folder
    /// resolved to an absolute path and skipping the SystemExclusions.
    /// </summary>
    public async Task<SyncPublishResponse> HashFiles(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        SyncPackFileOptions fileRequest = new()
        {
            RootFolder = _syncFileService.GetAbsPath("~/"),
            Folders = _publishConfig.Options.AdditionalFolders.Select(x => _syncFileService.GetAbsPath(x)).ToList(),
            Exclusions = _publishConfig.Options.SystemExclusions,
        };

        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        var fileResponse = await _syncPackService.GenerateFileHashAsync(packRequest, fileRequest);
        return SyncPublishResponseMapping.ToPublishResponse(fileResponse, request.Id);
    }

    /// <summary>
    /// Unlike HashFiles, the root here is the pack folder itself, and the configured SystemFolders
    /// are hashed inside it.
    /// </summary>
    public async Task<SyncPublishResponse> HashSystemFiles(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        SyncPackFileOptions fileRequest = new()
        {
            RootFolder = folder,
            Folders = _publishConfig.Options.SystemFolders,
            Exclusions = _publishConfig.Options.SystemExclusions,
        };

        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        var fileResponse = await _syncPackService.GenerateSystemFileHashAsync(packRequest, fileRequest);
        return SyncPublishResponseMapping.ToPublishResponse(fileResponse, request.Id);
    }

    /// <summary>
    /// Reads media keys from the pack folder; no handler set is needed for this lookup.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetRequiredMediaKeys(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.GetMediaKeysAsync(packRequest.Folder);
    }

    /// <summary>
    /// Reads the inline media file names recorded in the pack folder.
    /// </summary>
    public async Task<IEnumerable<string>> GetRequiredInlineMedia(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.GetInlineMediaFilesAsync(packRequest.Folder);
    }

    /// <summary>
    /// Stores the media keys in the pack folder so later media packing and importing can find them.
    /// </summary>
    public async Task SaveRequiredKeys(Guid id, IEnumerable<Guid> keys)
    {
        var folder = GetPackFolderPath(id);
        await _packFileService.SaveMediaKeysAsync(folder, keys);
    }

    /// <summary>
    /// Reads the website file names that the pack folder records as needed.
    /// </summary>
    public async Task<IEnumerable<string>> GetRequiredWebsiteFileNames(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.GetRequiredWebsiteFileNames(packRequest.Folder);
    }

    /// <summary>
    /// The list is always written under the fixed name "files.config" in the pack folder.
    /// </summary>
    public async Task SaveRequiredWebsiteFiles(Guid id, IEnumerable<string> files)
    {
        var folder = GetPackFolderPath(id);
        await _packFileService.SaveRequiredFilesAsync(folder, "files.config", files);
    }

    /// <summary>
    /// Reads the system file names that the pack folder records as needed.
    /// </summary>
    public async Task<IEnumerable<string>> GetRequiredSystemFileNames(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.GetRequiredSystemFileNames(packRequest.Folder);
    }

    /// <summary>
    /// Synchronous, unlike most steps; returns the handler folders that SyncPackService finds for
    /// this request.
    /// </summary>
    public IEnumerable<string> GetHandlerFolders(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        return _syncPackService.GetHandlerFolders(packRequest);
    }

    /// <summary>
    /// The MemoryStream is returned without being disposed here, so the caller owns it;
    /// PackMediaAsync, PackInlineMedia and PackWebsiteFiles work the same way.
    /// </summary>
    public MemoryStream PackExport(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);
        return _syncPackService.PackExport(packRequest);
    }

    /// <summary>
    /// A new GUID file name for each upload keeps repeated uploads for the same id from overwriting
    /// each other inside that id's folder.
    /// </summary>
    public async Task<string> UnpackStream(Guid id, Stream stream)
    {
        var filename = $"{Guid.NewGuid()}.zip";
        var packFile = GetPackFilePath(id, filename);
        return await _packFileService.UnpackStreamAsync(packFile, stream);
    }

    /// <summary>
    /// Zips the media items named by the given keys from the pack request.
    /// </summary>
    public async Task<MemoryStream> PackMediaAsync(SyncPublishRequest request, IEnumerable<Guid> keys)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.PackMediaAsync(packRequest, keys);
    }

    /// <summary>
    /// Zips the inline media files named in keys; despite the parameter name these are strings, not
    /// GUIDs.
    /// </summary>
    public async Task<MemoryStream> PackInlineMedia(SyncPublishRequest request, IEnumerable<string> keys)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return await _syncPackService.PackInlineMediaAsync(packRequest, keys);
    }
    /// <summary>
    /// Synchronous counterpart for zipping the named website files.
    /// </summary>
    public MemoryStream PackWebsiteFiles(SyncPublishRequest request, IEnumerable<string> files)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder);
        return _syncPackService.PackWebsiteFiles(packRequest, files);
    }

    /// <summary>
    /// Compares the unpacked items in the pack folder with the site and maps the report to a
    /// response keyed by the id.
    /// </summary>
    public async Task<SyncPublishResponse> ReportChanges(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        var packReponse = await _syncPackService.ReportChangesAsync(packRequest);

        return SyncPublishResponseMapping.ToPublishResponse(packReponse, request.Id);
    }

    /// <summary>
    /// Reports differences only for website files in the pack.
    /// </summary>
    public async Task<SyncPublishResponse> ReportWebsiteFileChanges(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        var packReponse = await _syncPackService.ReportWebsiteFileChangesAsync(packRequest);

        return SyncPublishResponseMapping.ToPublishResponse(packReponse, request.Id);
    }

    /// <summary>
    /// Reports differences only for the system files in the pack.
    /// </summary>
    public async Task<SyncPublishResponse> ReportSystemChanges(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        var response = await _syncPackService.ReportSystemChangesAsync(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(response, request.Id);
    }

    /// <summary>
    /// Fetches the actions planned from an earlier report of this pack folder.
    /// </summary>
    public async Task<SyncPublishResponse> GetReportActions(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        var response = await _syncPackService.GetReportActionsAsync(packRequest);

        return SyncPublishResponseMapping.ToPublishResponse(response, request.Id);
    }

    /// <summary>
    /// Passes the publish options into ToPackRequest, as ImportWebsiteFiles and ImportItems also
    /// do.
    /// </summary>
    public async Task<SyncPublishResponse> ImportMedia(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet, _publishConfig.Options);

        var packResponse = await _syncPackService.ImportMediaAsync(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(packResponse, request.Id);
    }

    /// <summary>
    /// Copies the website files from the pack folder into the site.
    /// </summary>
    public async Task<SyncPublishResponse> ImportWebsiteFiles(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet, _publishConfig.Options);

        var packResponse = await _syncPackService.ImportWebsiteFiles(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(packResponse, request.Id);

    }

    /// <summary>
    /// Imports the items unpacked in the pack folder using the configured publish options.
    /// </summary>
    public async Task<SyncPublishResponse> ImportItems(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet, _publishConfig.Options);

        var response = await _syncPackService.ImportItemsAsync(packRequest);

        return SyncPublishResponseMapping.ToPublishResponse(response, request.Id);
    }

    /// <summary>
    /// Maps without the options overload, then copies only EnableRollback onto the pack request
    /// before finalizing.
    /// </summary>
    public async Task<SyncPublishResponse> ImportFinalize(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        packRequest.Options.EnableRollback = _publishConfig.Options.EnableRollback;
        var response = await _syncPackService.ImportFinalizeAsync(packRequest);

        return SyncPublishResponseMapping.ToPublishResponse(response, request.Id);
    }

    /// <summary>
    /// Reads back the results that the import steps recorded for this id.
    /// </summary>
    public async Task<SyncPublishResponse> GetImportResults(SyncPublishRequest request)
    {
        var folder = GetPackFolderPath(request.Id);
        var packRequest = SyncPublishRequestMapping.ToPackRequest(request, folder, _handlerSet);

        var response = await _syncPackService.GetImportResultsAsync(packRequest);
        return SyncPublishResponseMapping.ToPublishResponse(response, request.Id);
    }

    /// <summary>
    /// The id is formatted with hyphens, e.g.
    /// "&lt;receiveRoot&gt;/0f8fad5b-d9cb-469f-a165-70867728950e". The folder is created only when
    /// create is true, and no caller here passes true.
    /// </summary>
    public string GetPackFolderPath(Guid id, bool create = false)
    {
        var path = System.IO.Path.Combine(_receiveRoot, id.ToString());
        if (create == true)
            _syncFileService.CreateFolder(path);

        return path;
    }

    /// <summary>
    /// Joins a file name onto the id's pack folder without creating the folder.
    /// </summary>
    public string GetPackFilePath(Guid id, string file)
    {
        var folder = GetPackFolderPath(id);
        return System.IO.Path.Combine(folder, file);
    }

    /// <summary>
    /// Builds the same path as GetPackFolderPath and lets SyncPackService clean the reported
    /// content there.
    /// </summary>
    public async Task CleanReportedFolder(Guid id)
    {
        var folder = System.IO.Path.Combine(_receiveRoot, id.ToString());
        await _syncPackService.CleanReportedFolderAsync(folder);
    }

    /// <summary>
    /// Synchronously clears the whole pack folder for the id through the file service.
    /// </summary>
    public void CleanFolder(Guid id)
    {
        var folder = System.IO.Path.Combine(_receiveRoot, id.ToString());
        _syncFileService.CleanFolder(folder);
    }

    /// <summary>
    /// Raises uSyncPublisherCompletedNotification through the event aggregator and awaits the
    /// subscribed handlers.
    /// </summary>
    public async Task FireCompletedNotification(PublisherActionRequest request)
        => await _eventAggregator.PublishAsync(new Notifications.PublisherNotifications.uSyncPublisherCompletedNotification(request));
}
