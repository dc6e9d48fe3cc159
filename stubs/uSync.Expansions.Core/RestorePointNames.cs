// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the names used by the restore-points pipeline.
namespace uSync.Expansions.Core.Restore;

/// <summary>Names used by the restore-points pipeline.</summary>
public static class uSyncRestorePoints
{
    public static class Strategies
    {
        public const string Create = "CreateRestorePointStrategy";
    }
}
