// Stand-in for uSync.Core (uSync's core library): the sync item, local item and tree item types that the publisher calls.
using Microsoft.AspNetCore.Http;

using Umbraco.Cms.Core;

using uSync.Core.Dependency;

namespace uSync.Core.Sync;

/// <summary>An item picked for a push or pull, with the flags for its dependencies.</summary>
public class SyncItem
{
    public string? Name { get; set; }
    public Udi? Udi { get; set; }
    public DependencyFlags Flags { get; set; }
}

/// <summary>Variant (culture) details of a local item.</summary>
public class SyncVariantInfo
{
    public string? Name { get; set; }
    public bool Published { get; set; }
}

/// <summary>A local item as trees and browsers show it.</summary>
public class SyncLocalItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public Udi? Udi { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public bool RequiresFiles { get; set; }
    public Dictionary<string, SyncVariantInfo> AllVariants { get; set; } = [];
}

/// <summary>The kind of back-office tree an item lives in.</summary>
public enum SyncTreeType
{
    None,
    Content,
    Media,
    Settings,
    File
}

/// <summary>A node of a back-office tree, as a menu sees it.</summary>
public class SyncTreeItem
{
    public string Id { get; set; } = string.Empty;
    public string SectionAlias { get; set; } = string.Empty;
    public string TreeAlias { get; set; } = string.Empty;
    public FormCollection? QueryStrings { get; set; }
}
