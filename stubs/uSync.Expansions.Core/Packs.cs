// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the options, requests and services of a "pack" (a folder or zip of exported uSync items).
using uSync.Core.Sync;

namespace uSync.Expansions.Core;

/// <summary>What a pack includes and how it is imported.</summary>
public class SyncPackOptions
{
    /// <summary>The entity type of the item(s) the pack was started from.</summary>
    public string PrimaryType { get; set; } = string.Empty;
    public bool IncludeContent { get; set; }
    public bool IncludeFiles { get; set; }
    public bool IncludeMediaFiles { get; set; }
    public bool IncludeFileHash { get; set; }
    public bool IncludeSystemFileHash { get; set; }
    public bool RemoveOrphans { get; set; }
    public bool SkipReport { get; set; }
    public bool EnableRollback { get; set; }
    public bool CreateRestorePoint { get; set; }
    public List<string> Cultures { get; set; } = [];
    public Dictionary<string, string?> Custom { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, object> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Values worked out while a pack is processed.</summary>
public class SyncPackAttributes
{
    /// <summary>The entity types whose orphans may be removed on import.</summary>
    public List<string> OrphanTypes { get; set; } = [];
}

/// <summary>Helpers on pack options.</summary>
public static class SyncPackOptionsExtensions
{
    /// <summary>True when the pack carries files (website, media or system files).</summary>
    public static bool IncludeAnyFiles(this SyncPackOptions options)
        => options.IncludeFiles || options.IncludeMediaFiles || options.IncludeFileHash || options.IncludeSystemFileHash;

    /// <summary>The items for a pack: they keep the dependency flags the publisher set on them from its options.</summary>
    public static IEnumerable<SyncItem> AddFlagsToItems(this SyncPackOptions options, IEnumerable<SyncItem> items)
        => items.ToList();
}
