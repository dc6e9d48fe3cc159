// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the helpers on step results.
namespace uSync.Expansions.Core.Strategies.Extensions;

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
