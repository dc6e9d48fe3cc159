// Stand-in for uSync.BackOffice (uSync's back-office library): the media handler (media XML, and the media file copied into the pack).
using System.Xml.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Services;

using uSync.BackOffice.Configuration;
using uSync.Core.Extensions;
using uSync.Core.Serialization;
using uSync.Core.Serialization.Serializers;

namespace uSync.BackOffice.SyncHandlers.Handlers;

/// <summary>Exports, reports and imports media; with the setting IncludeMediaFiles the export copies the file to {folder}/media-files/.</summary>
public class MediaHandler(IMediaService mediaService, MediaSerializer serializer, MediaFileManager mediaFileManager) : SyncHandlerBase
{
    /// <summary>The pack folder that media files travel in.</summary>
    public const string MediaFilesFolder = "media-files";

    public override string Alias => "MediaHandler";
    public override string EntityType => "media";
    public override string Folder => "Media";

    public override async Task<XElement?> ExportAsync(Guid key, string folder, HandlerSettings settings)
    {
        var node = await base.ExportAsync(key, folder, settings);
        var path = node is null ? null : serializer.GetFilePath(mediaService.GetById(key)!);
        if (path is null || settings.Settings.GetValueOrDefault("IncludeMediaFiles") != "true"
            || !mediaFileManager.FileSystem.FileExists(path)) return node;

        var target = Path.Combine(folder, MediaFilesFolder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var source = mediaFileManager.FileSystem.OpenFile(path);
        using var file = File.Create(target);
        await source.CopyToAsync(file);
        return node;
    }

    protected override async Task<XElement?> SerializeAsync(Guid key, HandlerSettings settings)
    {
        var item = mediaService.GetById(key);
        return item is null ? null : (await serializer.SerializeAsync(item, new SyncSerializerOptions(settings.Settings))).Item;
    }

    protected override Task DeserializeAsync(XElement node, HandlerSettings settings)
    {
        var key = node.GetKey();
        var name = node.Attribute("Alias")?.Value ?? string.Empty;
        var parentKey = SyncContentSerializerBase.GetParentKey(node);
        var parentId = parentKey == Guid.Empty ? Constants.System.Root
            : mediaService.GetById(parentKey)?.Id ?? throw new InvalidOperationException($"The parent {parentKey} of {name} is missing");

        var item = mediaService.GetById(key);
        if (item is null)
        {
            item = mediaService.CreateMedia(name, parentId, node.Element("Info")?.Element("ContentType")?.Value ?? string.Empty);
            item.Key = key;
        }
        else
        {
            if (item.ParentId != parentId) mediaService.Move(item, parentId);
            item.Name = name;
        }

        SyncContentSerializerBase.DeserializeProperties(item, node);
        var result = mediaService.Save(item);
        if (!result.Success) throw new InvalidOperationException($"Saving {name} failed: {result.Result}");
        return Task.CompletedTask;
    }
}
