// Stand-in for uSync.BackOffice (uSync's back-office library): the shared work of a handler (export to a file, report and import by comparing XML).
using System.Xml;
using System.Xml.Linq;

using uSync.BackOffice.Configuration;
using uSync.Core;
using uSync.Core.Extensions;

namespace uSync.BackOffice.SyncHandlers;

/// <summary>A handler that serializes items to XML and compares XML to report and import.</summary>
public abstract class SyncHandlerBase : ISyncHandler
{
    public abstract string Alias { get; }
    public abstract string EntityType { get; }
    public abstract string Folder { get; }

    public HandlerSettings DefaultConfig { get; private set; } = new();

    /// <summary>A copy of the handler whose DefaultConfig holds the set's handler defaults.</summary>
    public ISyncHandler ForSet(uSyncHandlerSetSettings set)
    {
        var handler = (SyncHandlerBase)MemberwiseClone();
        handler.DefaultConfig = new HandlerSettings { Settings = new(set.HandlerDefaults.Settings, StringComparer.OrdinalIgnoreCase) };
        return handler;
    }

    /// <summary>The item with the key as XML, or null when it is not on the site.</summary>
    protected abstract Task<XElement?> SerializeAsync(Guid key, HandlerSettings settings);

    /// <summary>Creates or updates the site's item from the XML.</summary>
    protected abstract Task DeserializeAsync(XElement node, HandlerSettings settings);

    public virtual async Task<XElement?> ExportAsync(Guid key, string folder, HandlerSettings settings)
    {
        var node = await SerializeAsync(key, settings);
        if (node is null) return null;
        var path = Path.Combine(folder, Folder, $"{key}.config");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // line breaks written as entities, so values keep their \r\n through the file.
        using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
            node.Save(writer);
        return node;
    }

    public async Task<IEnumerable<uSyncAction>> ReportElementAsync(XElement node, string filename, HandlerSettings settings, uSyncImportOptions options)
    {
        var current = await SerializeAsync(node.GetKey(), settings);
        var change = current is null ? ChangeType.Create : IsSame(current, node) ? ChangeType.NoChange : ChangeType.Update;
        return [ToAction(node, change, true)];
    }

    public async Task<IEnumerable<uSyncAction>> ImportElementAsync(XElement node, string filename, HandlerSettings settings, uSyncImportOptions options)
    {
        var report = (await ReportElementAsync(node, filename, settings, options)).First();
        if (report.Change == ChangeType.NoChange) return [report];
        try
        {
            await DeserializeAsync(node, settings);
            return [report];
        }
        catch (Exception ex)
        {
            return [ToAction(node, ChangeType.Fail, false, ex.Message)];
        }
    }

    /// <summary>True when two items' XML match, leaving out what the site sets itself (level and sort order) and line-ending differences (XML read from text loses \r).</summary>
    public static bool IsSame(XElement a, XElement b) => Normalise(a) == Normalise(b);

    private static string Normalise(XElement node)
    {
        var copy = new XElement(node);
        copy.Attribute("Level")?.Remove();
        copy.Element("Info")?.Element("SortOrder")?.Remove();
        return copy.ToString(SaveOptions.DisableFormatting).Replace("\r\n", "\n");
    }

    protected uSyncAction ToAction(XElement node, ChangeType change, bool success, string? message = null) => new()
    {
        Key = node.GetKey(),
        Name = node.Attribute("Alias")?.Value,
        ItemType = EntityType,
        Change = change,
        Success = success,
        Message = message
    };
}
