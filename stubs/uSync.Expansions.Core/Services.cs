// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the health-check mapper check (issue 7).
namespace uSync.Expansions.Core.Services;

/// <summary>Checks the site's property editors against the add-ons' value mappers (issue 7).</summary>
public class SyncExpansionsService
{
    /// <summary>The property editors that have no mapper.</summary>
    public Task<IEnumerable<string>> CheckMappersAsync() => throw new NotImplementedException("issue 7");
}
