/*
 * Carries the switches that choose what goes into a pack or publish, and turns them into
 * dependency flags. A new instance starts with media and media files on. ToDependencyFlags maps
 * the set switches onto flag bits, so the flags depend only on which switches are true.
 */
using uSync.Core.Dependency;
using uSync.Expansions.Core;

namespace uSync.Publisher.Process.Models;

/// <summary>
///  Subclass of Pack Options - options used to 
///  pack or publish items 
/// </summary>
public class SyncPublisherOptions : SyncPackOptions
{
    /// <summary>
    /// Both the base pack setting for media files and this class's IncludeMedia start on, so a
    /// default instance includes media.
    /// </summary>
    public SyncPublisherOptions() : base()
    {
        base.IncludeMediaFiles = true;
        IncludeMedia = true;
    }


    public bool IncludeChildren { get; set; } = false;
    public bool IncludeAncestors { get; set; } = false;
    public bool IncludeDependencies { get; set; } = false;
    public bool IncludeMedia { get; set; } = true;
    public bool IncludeViews { get; set; } = false;
    public bool IncludeLinked { get; set; } = false;
    public bool IncludeConfig { get; set; } = false;
    public bool RootSync { get; set; } = false;
    public bool IncludeContents { get; set; } = false;
    public bool PublishedDependencies { get; set; } = false;
}

public static class SyncPublisherOptionsExtensions
{
    public static DependencyFlags ToDependencyFlags(this SyncPublisherOptions options)
    {
        // Starts empty and ORs in one bit per mapped option; e.g. IncludeChildren and IncludeMedia
        // set give IncludeChildren | IncludeMedia.
        DependencyFlags flags = 0;
        if (options.IncludeAncestors) flags |= DependencyFlags.IncludeAncestors;
        if (options.IncludeChildren) flags |= DependencyFlags.IncludeChildren;
        if (options.IncludeDependencies) flags |= DependencyFlags.IncludeDependencies;
        if (options.IncludeMedia) flags |= DependencyFlags.IncludeMedia;
        if (options.IncludeLinked) flags |= DependencyFlags.IncludeLinked;
        // IncludeViews maps to the data type views flag.
        if (options.IncludeViews) flags |= DependencyFlags.IncludeDataTypeViews;
        if (options.IncludeContents) flags |= DependencyFlags.Content;
        if (options.PublishedDependencies) flags |= DependencyFlags.PublishedContentOnly;
        if (options.RootSync) flags |= DependencyFlags.RootSyncOnly;


        // With default options only IncludeMedia is true, so the result is the IncludeMedia flag
        // alone.
        return flags;
    }
}
