// Stand-in for uSync.Core (uSync's core library): the media serializer (media XML with the hash of the media file).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

namespace uSync.Core.Serialization.Serializers;

/// <summary>Serializer for media items; with the setting IncludeFileHash it adds the hash of the media file.</summary>
public class MediaSerializer(IEntityService entityService, MediaFileManager mediaFileManager)
    : SyncContentSerializerBase(entityService), ISyncSerializer<IMedia>
{
    public Task<SyncAttempt<XElement>> SerializeAsync(IMedia item, SyncSerializerOptions options)
    {
        var node = SerializeBase(item, "Media", UmbracoObjectTypes.Media, x => x.EditedValue);
        if (options.Settings.TryGetValue("IncludeFileHash", out var includeFileHash) && includeFileHash == "true")
            node.Element("Info")!.Add(new XElement("FileHash", GetFileHash(GetFilePath(item))));
        return Task.FromResult(new SyncAttempt<XElement> { Success = true, Item = node });
    }

    /// <summary>The media file's path inside the media file system (e.g. "ab12cd/photo.jpg"), or null.</summary>
    public string? GetFilePath(IMedia item)
        => GetFilePath(item.GetValue(Constants.Conventions.Media.File) as string);

    /// <summary>The media file path of a raw umbracoFile value (a path or image cropper JSON with "src").</summary>
    public string? GetFilePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var src = value.TrimStart().StartsWith('{') ? JsonNode.Parse(value)?["src"]?.GetValue<string>() : value;
        return string.IsNullOrWhiteSpace(src) ? null : mediaFileManager.FileSystem.GetRelativePath(src);
    }

    /// <summary>SHA-256 of a file of the media file system ("" when it is missing).</summary>
    public string GetFileHash(string? path)
    {
        if (path is null || !mediaFileManager.FileSystem.FileExists(path)) return string.Empty;
        using var stream = mediaFileManager.FileSystem.OpenFile(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
