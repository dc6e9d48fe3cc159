// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the back-office error view and the well-known values shared by the add-ons.
namespace uSync.Expansions.Core;

/// <summary>An error as the back office shows it.</summary>
public class SyncErrorView
{
    public string Message { get; set; } = string.Empty;
    public string? ExceptionMessage { get; set; }
}

/// <summary>Well-known values shared by the add-ons.</summary>
public static class uSyncExpansions
{
    public static class Conventions
    {
        /// <summary>The site folders that hold uSync and website files.</summary>
        public static readonly string[] KnownFolders = ["~/uSync", "~/Views", "~/wwwroot/css", "~/wwwroot/scripts"];

        /// <summary>The folders that always count as system (setup) files.</summary>
        public static readonly string[] KnownSystemFolders = ["~/App_Plugins"];
    }

    public static class Queue
    {
        /// <summary>The schedule date that means "as soon as possible".</summary>
        public static readonly DateTime ScheduledMinDate = DateTime.MinValue;
    }
}
