// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the strategy attributes, options and restore-point types that the publisher's pipelines use.
using Jumoo.Processing.Core.Processing.Interfaces;

using uSync.Core.Sync;

namespace uSync.Expansions.Core.Strategies
{
    /// <summary>The user permissions a processing strategy requires (any one of them).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class uSyncStrategyRequirementsAttribute(params string[] requires) : Attribute
    {
        public string[] Requires { get; } = requires;
    }
}

namespace uSync.Expansions.Core.Strategies.Models
{
    /// <summary>Pipeline options of a pack: the items being packed and extra data passed along.</summary>
    public class SyncPackProcessingOptions : IProcessingOptions
    {
        public List<SyncItem> Items { get; set; } = [];
        public Dictionary<string, object?>? AdditionalData { get; set; }
    }
}

namespace uSync.Expansions.Core.Strategies.Extensions
{
    /// <summary>Helpers on step results.</summary>
    public static class SyncResultsExtensions
    {
        /// <summary>Copies the values of <paramref name="additions"/> into <paramref name="results"/> (later values win, nulls are skipped).</summary>
        public static void MergeResults(this Dictionary<string, object> results, Dictionary<string, object>? additions)
        {
            if (additions is null) return;
            foreach (var (key, value) in additions.Where(x => x.Value is not null)) results[key] = value;
        }
    }
}

namespace uSync.Expansions.Core.Restore
{
    /// <summary>Names used by the restore-points pipeline.</summary>
    public static class uSyncRestorePoints
    {
        public static class Strategies
        {
            public const string Create = "CreateRestorePointStrategy";
        }
    }
}

namespace uSync.Expansions.Core.Restore.Strategies.Models
{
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
}
