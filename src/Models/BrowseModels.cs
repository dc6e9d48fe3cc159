using Umbraco.Cms.Core;

using uSync.Core.Sync;

namespace uSync.Publisher.Models;

/// <summary>
///  A page of items (folders and nodes) below one parent, as the remote browser shows them.
/// </summary>
public class uSyncItemFolder
{
    public Guid Key { get; set; }
    public IEnumerable<uSyncPathItem> Path { get; set; } = [];
    public IEnumerable<uSyncEntityView> Folders { get; set; } = [];
    public IEnumerable<uSyncEntityView> Nodes { get; set; } = [];
    /// <summary>
    /// Total is a long count of items while Pages is an int page count.
    /// </summary>
    public long Total { get; set; }
    public int Pages { get; set; }
}

/// <summary>
///  One step of the path to a folder.
/// </summary>
public class uSyncPathItem
{
    public string Name { get; set; } = string.Empty;
    public Guid Key { get; set; }
}

/// <summary>
///  A view of a single content or media item for the remote browser.
/// </summary>
public class uSyncEntityView
{
    public int Id { get; set; }
    public Guid Key { get; set; }
    public Udi? Udi { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to icon-bug until whoever builds the view sets a real icon.
    /// </summary>
    public string Icon { get; set; } = "icon-bug";
    public string Type { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public bool HasChildren { get; set; }
    public string? Thumbnail { get; set; }
    public string? Extension { get; set; }
    public int Height { get; set; }
    public int Width { get; set; }
    public DateTime Update { get; set; }
    /// <summary>
    /// Starts as an empty collection, so callers can enumerate it without a null check unless it is
    /// set to null.
    /// </summary>
    public IEnumerable<uSyncEntityVariant> Variants { get; set; } = [];
    public string? LocalUrl { get; set; }
    public string? RemoteUrl { get; set; }
    public string? MediaProperty { get; set; }
    public SyncLocalItem? LocalItem { get; set; }
}

/// <summary>
///  A culture variant of an entity view.
/// </summary>
public class uSyncEntityVariant
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>
///  The local and remote views of one item, side by side.
/// </summary>
public class SplitEntityView
{
    /// <summary>
    /// Either side may be null, and the type does not require both.
    /// </summary>
    public uSyncEntityView? Local { get; set; }
    public uSyncEntityView? Remote { get; set; }
}

/// <summary>
///  What would change for one item if it was synced.
/// </summary>
public class SyncBrowserItemChange
{
    public Udi? Udi { get; set; }
    public uSync.Backoffice.Management.Api.Models.uSyncActionView? Action { get; set; }
}

/// <summary>
///  The items that the remote browser asks the state of.
/// </summary>
public class BrowserCheckRequest
{
    /// <summary>
    /// Starts empty, so an unset request checks no items rather than failing on null.
    /// </summary>
    public List<Udi> Udis { get; set; } = [];
}
