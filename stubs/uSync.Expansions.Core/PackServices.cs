// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the pack engine (export, zip, report, import, media and website files).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.Extensions.Hosting;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Extensions;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Services;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.SyncHandlers;
using uSync.BackOffice.SyncHandlers.Handlers;
using uSync.Core;
using uSync.Core.Serialization.Serializers;
using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;

namespace uSync.Expansions.Core.Services;

/// <summary>
///  The pack engine. A pack folder holds items.json, one XML file per item in a folder per handler
///  ({folder}/Content/{key}.config, Media/..., Dictionary/...), media files in media-files/, website files in files/,
///  the report in _report/ and the import results in _import/. Export, report and import work a page of one
///  handler folder per call and answer the next folder (NextFolder) until the last is done (AllPagesProcessed).
/// </summary>
public partial class SyncPackService(
    SyncHandlerFactory handlerFactory,
    SyncPackFileService packFileService,
    IMediaService mediaService,
    MediaSerializer mediaSerializer,
    MediaFileManager mediaFileManager,
    IHostEnvironment hostEnvironment)
{
    private const string _reportFolder = "_report";
    private const string _importFolder = "_import";
    private const string _filesFolder = "files";
    private const string _fileHashFile = "filehash.json";
    private const string _systemHashFile = "systemhash.json";

    public async Task<SyncPackResponse> ExportItemsAsync(SyncPackRequest request)
    {
        var items = (await packFileService.LoadSyncItemsAsync(request.Folder)) ?? request.Items.ToList();
        return await ProcessPageAsync(request, "Exporting",
            handler => items.Where(x => x.Udi is GuidUdi udi && udi.EntityType == handler.EntityType).ToList(),
            async (handler, settings, item) =>
            {
                var node = await handler.ExportAsync(((GuidUdi)item.Udi!).Guid, request.Folder, settings);
                return node is null ? [] : [new uSyncAction { Key = ((GuidUdi)item.Udi!).Guid, Name = item.Name, ItemType = handler.EntityType, Change = ChangeType.Export, Success = true }];
            });
    }

    public async Task<SyncPackResponse> ReportChangesAsync(SyncPackRequest request)
    {
        var response = await ProcessPageAsync(request, "Reporting", handler => LoadNodes(request.Folder, handler),
            (handler, settings, file) => handler.ReportElementAsync(file.Node, file.Path, settings, new uSyncImportOptions()));
        await AppendActionsAsync(Path.Combine(request.Folder, _reportFolder), response.Actions);
        return response;
    }

    public async Task<SyncPackResponse> GetReportActionsAsync(SyncPackRequest request)
        => await LoadActionsAsync(request, Path.Combine(request.Folder, _reportFolder));

    public async Task<SyncPackResponse> ImportItemsAsync(SyncPackRequest request)
    {
        var response = await ProcessPageAsync(request, "Importing", handler => LoadNodes(request.Folder, handler),
            (handler, settings, file) => handler.ImportElementAsync(file.Node, file.Path, settings, new uSyncImportOptions()));
        await AppendActionsAsync(Path.Combine(request.Folder, _importFolder), response.Actions);
        return response;
    }

    /// <summary>Ends the import: answers every action of the import.</summary>
    public async Task<SyncPackResponse> ImportFinalizeAsync(SyncPackRequest request)
        => await LoadActionsAsync(request, Path.Combine(request.Folder, _importFolder));

    public async Task<SyncPackResponse> GetImportResultsAsync(SyncPackRequest request)
        => await LoadActionsAsync(request, Path.Combine(request.Folder, _importFolder));

    /// <summary>Removes the report kept in the pack folder (the exported items stay for the import).</summary>
    public Task CleanReportedFolderAsync(string folder)
    {
        var path = Path.Combine(folder, _reportFolder);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        return Task.CompletedTask;
    }

    /// <summary>The handler folders of the pack, in handler order: those with items in items.json or files in the pack.</summary>
    public IEnumerable<string> GetHandlerFolders(SyncPackRequest request)
        => GetPackHandlers(request).Select(x => x.Folder);

    /// <summary>The pack folder as a zip.</summary>
    public MemoryStream PackExport(SyncPackRequest request)
    {
        var stream = new MemoryStream();
        Directory.CreateDirectory(request.Folder);
        ZipFile.CreateFromDirectory(request.Folder, stream);
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    #region media files

    /// <summary>Keys of the pack's media whose files are neither in the pack nor (alike) on the site.</summary>
    public Task<IEnumerable<Guid>> GetMediaKeysAsync(string folder)
    {
        var handler = handlerFactory.GetValidHandlerByEntityType(Constants.UdiEntityType.Media, new SyncHandlerOptions { Set = "Publisher" });
        var keys = handler is null ? [] : LoadNodes(folder, handler)
            .Where(x => mediaSerializer.GetFilePath(x.Node.Element("Properties")?.Elements("Value")
                .FirstOrDefault(v => v.Attribute("Alias")?.Value == Constants.Conventions.Media.File)?.Value) is string path
                && !File.Exists(Path.Combine(folder, MediaHandler.MediaFilesFolder, path))
                && mediaSerializer.GetFileHash(path) != (x.Node.Element("Info")?.Element("FileHash")?.Value ?? "?"))
            .Select(x => x.Node.Attribute("Key")!.Value).Select(Guid.Parse).ToList();
        return Task.FromResult<IEnumerable<Guid>>(keys);
    }

    /// <summary>A zip of the files (in media-files/) of a page of the media keys.</summary>
    public Task<MemoryStream> PackMediaAsync(SyncPackRequest request, IEnumerable<Guid> keys)
        => PackInlineMediaAsync(request, Page(request, keys).Select(x => mediaService.GetById(x)).OfType<Umbraco.Cms.Core.Models.IMedia>()
            .Select(mediaSerializer.GetFilePath).OfType<string>());

    /// <summary>A zip of a page of the media files (paths in the media file system).</summary>
    public Task<MemoryStream> PackInlineMediaAsync(SyncPackRequest request, IEnumerable<string> files)
        => Task.FromResult(Zip(files.Where(mediaFileManager.FileSystem.FileExists)
            .Select(x => ($"{MediaHandler.MediaFilesFolder}/{x}", (Func<Stream>)(() => mediaFileManager.FileSystem.OpenFile(x))))));

    /// <summary>Media files that the pack's items point at inline ("/media/..."), which neither the pack nor the site has.</summary>
    public Task<IEnumerable<string>> GetInlineMediaFilesAsync(string folder)
    {
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.config", SearchOption.AllDirectories) : [];
        var paths = files.SelectMany(x => InlineMedia().Matches(File.ReadAllText(x)).Select(m => mediaFileManager.FileSystem.GetRelativePath(m.Value)))
            .Distinct()
            .Where(x => !File.Exists(Path.Combine(folder, MediaHandler.MediaFilesFolder, x)) && !mediaFileManager.FileSystem.FileExists(x))
            .ToList();
        return Task.FromResult<IEnumerable<string>>(paths);
    }

    [GeneratedRegex(@"/media/[^""'\s?#)<>]+")]
    private static partial Regex InlineMedia();

    /// <summary>Copies the pack's media files into the site's media file system.</summary>
    public async Task<SyncPackResponse> ImportMediaAsync(SyncPackRequest request)
    {
        var root = Path.Combine(request.Folder, MediaHandler.MediaFilesFolder);
        if (Directory.Exists(root))
        {
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                await using var stream = File.OpenRead(file);
                mediaFileManager.FileSystem.AddFile(Path.GetRelativePath(root, file).Replace('\\', '/'), stream, true);
            }
        }

        return Done(request);
    }

    #endregion

    #region website and system files

    /// <summary>With IncludeFiles, hashes the files under the folders (relative to the root) into filehash.json.</summary>
    public async Task<SyncPackResponse> GenerateFileHashAsync(SyncPackRequest request, SyncPackFileOptions fileOptions)
    {
        if (request.Options.IncludeFiles)
            await SaveFileHashesAsync(request.Folder, _fileHashFile, fileOptions.RootFolder, fileOptions.Folders, fileOptions.Exclusions);

        return Done(request);
    }

    /// <summary>Hashes the files under the system folders (site-relative, e.g. ~/App_Plugins) into systemhash.json.</summary>
    public async Task<SyncPackResponse> GenerateSystemFileHashAsync(SyncPackRequest request, SyncPackFileOptions fileOptions)
    {
        await SaveFileHashesAsync(request.Folder, _systemHashFile, hostEnvironment.ContentRootPath,
            fileOptions.Folders.Select(hostEnvironment.MapPathContentRoot), fileOptions.Exclusions);
        return Done(request);
    }

    /// <summary>The hashed files of the pack that the site lacks or holds with other content.</summary>
    public Task<IEnumerable<string>> GetRequiredWebsiteFileNames(string folder) => GetRequiredFileNames(folder, _fileHashFile);

    /// <summary>The hashed system files of the pack that the site lacks or holds with other content.</summary>
    public Task<IEnumerable<string>> GetRequiredSystemFileNames(string folder) => GetRequiredFileNames(folder, _systemHashFile);

    /// <summary>A zip (in files/) of a page of the site's files.</summary>
    public MemoryStream PackWebsiteFiles(SyncPackRequest request, IEnumerable<string> files)
        => Zip(Page(request, files).Where(x => File.Exists(SitePath(x)))
            .Select(x => ($"{_filesFolder}/{x}", (Func<Stream>)(() => File.OpenRead(SitePath(x))))));

    public Task<SyncPackResponse> ReportWebsiteFileChangesAsync(SyncPackRequest request) => ReportFileChangesAsync(request, _fileHashFile);

    public Task<SyncPackResponse> ReportSystemChangesAsync(SyncPackRequest request) => ReportFileChangesAsync(request, _systemHashFile);

    private static async Task SaveFileHashesAsync(string packFolder, string hashFile, string root, IEnumerable<string> folders, List<string> exclusions)
    {
        var hashes = folders.Where(Directory.Exists)
            .SelectMany(x => Directory.GetFiles(x, "*", SearchOption.AllDirectories))
            .Select(x => Path.GetRelativePath(root, x).Replace('\\', '/'))
            .Where(x => !exclusions.Any(e => !string.IsNullOrWhiteSpace(e) && x.Contains(e.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Distinct()
            .ToDictionary(x => x, x => HashFile(Path.Combine(root, x)));
        await SyncPackFileService.SaveJsonAsync(packFolder, hashFile, hashes);
    }

    private async Task<IEnumerable<string>> GetRequiredFileNames(string folder, string hashFile)
    {
        var hashes = await SyncPackFileService.LoadJsonAsync<Dictionary<string, string>>(folder, hashFile) ?? [];
        return hashes.Where(x => HashFile(SitePath(x.Key)) != x.Value).Select(x => x.Key).ToList();
    }

    private async Task<SyncPackResponse> ReportFileChangesAsync(SyncPackRequest request, string hashFile)
    {
        var response = Done(request);
        response.Actions = (await GetRequiredFileNames(request.Folder, hashFile))
            .Select(x => new uSyncAction { Name = x, ItemType = "file", Change = File.Exists(SitePath(x)) ? ChangeType.Update : ChangeType.Create, Success = true })
            .ToList();
        return response;
    }

    /// <summary>Copies the pack's website files (files/) into the site.</summary>
    public async Task<SyncPackResponse> ImportWebsiteFiles(SyncPackRequest request)
    {
        var response = Done(request);
        var root = Path.Combine(request.Folder, _filesFolder);
        if (!Directory.Exists(root)) return response;

        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetRelativePath(root, file).Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(SitePath(name))!);
            await using (var source = File.OpenRead(file))
            await using (var target = File.Create(SitePath(name)))
                await source.CopyToAsync(target);
            response.Actions.Add(new uSyncAction { Name = name, ItemType = "file", Change = ChangeType.Import, Success = true });
        }

        return response;
    }

    #endregion

    #region paging and helpers

    /// <summary>
    ///  Works a page of the request's handler folder (the first when none is named): answers the same folder while pages
    ///  remain, then the next folder, and AllPagesProcessed after the last page of the last folder.
    /// </summary>
    private async Task<SyncPackResponse> ProcessPageAsync<TItem>(SyncPackRequest request, string verb,
        Func<ISyncHandler, List<TItem>> list, Func<ISyncHandler, HandlerSettings, TItem, Task<IEnumerable<uSyncAction>>> process)
    {
        var handlers = GetPackHandlers(request);
        if (handlers.Count == 0) return Done(request);

        var index = Math.Max(0, handlers.FindIndex(x => x.Folder.Equals(request.HandlerFolder, StringComparison.OrdinalIgnoreCase)));
        var handler = handlers[index];
        var settings = new HandlerSettings { Settings = new(handler.DefaultConfig.Settings, StringComparer.OrdinalIgnoreCase) };
        settings.Settings["IncludeMediaFiles"] = request.Options.IncludeMediaFiles ? "true" : "false";

        var all = list(handler);
        var size = request.PageSize > 0 ? request.PageSize : Math.Max(1, all.Count);
        var count = request.PageNumber * size;
        var actions = new List<uSyncAction>();
        foreach (var item in all.Skip(count).Take(size))
        {
            request.Callbacks?.Update?.Invoke($"{verb} {handler.Folder}", ++count, all.Count);
            actions.AddRange(await process(handler, settings, item));
        }

        var morePages = (request.PageNumber + 1) * size < all.Count;
        var last = index == handlers.Count - 1;
        return new SyncPackResponse
        {
            Id = request.Id,
            Success = true,
            Actions = actions,
            Total = all.Count,
            AllPagesProcessed = last && !morePages,
            NextFolder = morePages ? request.HandlerFolder : last ? string.Empty : handlers[index + 1].Folder,
        };
    }

    private List<ISyncHandler> GetPackHandlers(SyncPackRequest request)
    {
        var items = packFileService.LoadSyncItemsAsync(request.Folder).GetAwaiter().GetResult() ?? request.Items.ToList();
        var entityTypes = items.Select(x => x.Udi?.EntityType).ToHashSet();
        return handlerFactory.GetValidHandlers(new SyncHandlerOptions { Set = string.IsNullOrEmpty(request.HandlerSet) ? "Publisher" : request.HandlerSet })
            .Where(x => entityTypes.Contains(x.EntityType) || Directory.Exists(Path.Combine(request.Folder, x.Folder)))
            .ToList();
    }

    /// <summary>The XML files of a handler folder, parents first (by level).</summary>
    private static List<(string Path, XElement Node)> LoadNodes(string folder, ISyncHandler handler)
    {
        var path = Path.Combine(folder, handler.Folder);
        if (!Directory.Exists(path)) return [];
        return Directory.GetFiles(path, "*.config")
            .Select(x => (Path: x, Node: XElement.Load(x)))
            .OrderBy(x => int.TryParse(x.Node.Attribute("Level")?.Value, out var level) ? level : 0)
            .ThenBy(x => x.Path)
            .ToList();
    }

    /// <summary>Adds actions to the list kept in a folder of the pack (replacing earlier actions for the same item).</summary>
    private static async Task AppendActionsAsync(string folder, IEnumerable<uSyncAction> actions)
    {
        var all = await SyncPackFileService.LoadJsonAsync<List<uSyncAction>>(folder, "actions.json") ?? [];
        var added = actions.ToList();
        all.RemoveAll(x => added.Any(a => a.Key == x.Key && a.Name == x.Name));
        all.AddRange(added);
        await SyncPackFileService.SaveJsonAsync(folder, "actions.json", all);
    }

    private static async Task<SyncPackResponse> LoadActionsAsync(SyncPackRequest request, string folder)
    {
        var response = Done(request);
        response.Actions = await SyncPackFileService.LoadJsonAsync<List<uSyncAction>>(folder, "actions.json") ?? [];
        return response;
    }

    private static SyncPackResponse Done(SyncPackRequest request)
        => new() { Id = request.Id, Success = true, AllPagesProcessed = true };

    private static IEnumerable<TItem> Page<TItem>(SyncPackRequest request, IEnumerable<TItem> items)
        => request.PageSize > 0 ? items.Skip(request.PageNumber * request.PageSize).Take(request.PageSize) : items;

    private static MemoryStream Zip(IEnumerable<(string Name, Func<Stream> Open)> entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, open) in entries)
            {
                using var source = open();
                using var target = zip.CreateEntry(name).Open();
                source.CopyTo(target);
            }
        }

        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    private string SitePath(string name) => Path.Combine(hostEnvironment.ContentRootPath, name);

    private static string HashFile(string path)
    {
        if (!File.Exists(path)) return string.Empty;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    #endregion
}
