// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the options of the restore-points pipeline when it creates a restore point.
namespace uSync.Expansions.Core.Restore.Strategies.Models;

using uSync.Expansions.Core.Strategies.Models;

/// <summary>Options of the restore-points pipeline when it creates a restore point (of the items, or of the whole content tree when none are given).</summary>
public class RestorePointProcessingOptions : SyncPackProcessingOptions
{
    public string Title { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string? User { get; set; }
    public bool IncludeMedia { get; set; } = true;
    public bool IsInline { get; set; }
}
