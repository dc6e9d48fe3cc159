using uSync.Expansions.Core;

namespace uSync.Publisher.Configuration
{
    /// <summary>
    ///  contains configurable options for the publisher
    /// </summary>
    public class uSyncPublisherOptions
    {
        /// <summary>
        /// A comma-separated list. SystemExclusions is built by splitting this value on commas.
        /// </summary>
        private const string _defaultExclude = "";

        /// <summary>
        ///  Allow pull requests to this site.
        /// </summary>
        public bool IncomingEnabled { get; set; }

        /// <summary>
        ///  Allow push requests from this site
        /// </summary>
        /// <remarks>
        ///   Sending packages and things from this site.
        /// </remarks>
        public bool OutgoingEnabled { get; set; } = true;

        /// <summary>
        ///   The default publisher used when sending to a server.
        /// </summary>
        public string Publisher { get; set; } = "realtime";

        /// <summary>
        ///   When doing diff, include the host properties
        /// </summary>
        public bool IncludeHost { get; set; } = true;

        /// <summary>
        ///   used to auth when using app_key and app_id in the source methos.
        /// </summary>
        public string AppId { get; set; }

        /// <summary>
        ///  used to auth when using app_key and app_id in the source method.
        /// </summary>
        public string AppKey { get; set; }

        /// <summary>
        ///  Force the host url for sends if the url detection is messing up
        /// </summary>
        public bool ForceHostOption { get; set; }

        /// <summary>
        ///   clean the reports table after a set number?
        /// </summary>
        public bool CleanReports { get; set; } = true;

        /// <summary>
        ///   If enable track the rollbacks of things pushed to this site
        /// </summary>
        public bool EnableRollback { get; set; }

        /// <summary>
        ///   Page size ( amount of nodes on a page ) when sending Document things
        /// </summary>
        public int PageSize { get; set; } = uSyncPublisher.DefaultPageSize;

        /// <summary>
        ///   Page size ( amount of nodes on a page ) when sending media things
        /// </summary>
        public int MediaPageSize { get; set; } = uSyncPublisher.MediaPageSize;

        /// <summary>
        ///   Allow deleteing orphaned items from all types
        /// </summary>
        public bool AllowDeletingOfOrphanedItemsForAllTypes { get; set; }

        /// <summary>
        ///   Allow deleteing orphaned items from the root level
        /// </summary>
        public bool AllowDeletingOfOrphanedItemsFromRoot { get; set; }

        /// <summary>
        ///  Settings to personalize the publish button on the document screen.
        /// </summary>
        public PublisherButtonOptions Buttons { get; set; }

        /// <summary>
        /// The uSync folder paths
        /// </summary>
        /// <remarks>
        /// this allows us to default to the 15 folders but also 
        /// pull in any custom folders.
        /// </remarks>
        public List<string> AdditionalFolders { get; set; } = [.. uSyncExpansions.Conventions.KnownFolders];

        /// <summary>
        ///  system level folders, we should always consider these setup/global
        /// </summary>
        public List<string> SystemFolders { get; set; } = [.. uSyncExpansions.Conventions.KnownSystemFolders];

        /// <summary>
        /// Things to exclude from system-level 
        /// </summary>
        public List<string> SystemExclusions { get; set; } = [.. _defaultExclude.Split(',')];

        /// <summary>
        ///  Allow autorename of files using the serialized assembly name of CLR types
        /// </summary>
        public bool RenameUsingAssembly { get; set; } = true;

        /// <summary>
        ///   files that you want to rewrite when we process them.
        /// </summary>
        public List<string> FileReplacements { get; set; } = [];

        #region Request Options

        /// <summary>
        ///   How long to wait for a response from a remote server
        /// </summary>
        public int RequestTimeout { get; set; } = 200;

        /// <summary>
        ///  The maximum body size we will allow in a request 
        /// </summary>
        public int MaxRequestBodySize { get; set; } = 500000000;

        public bool AllowDeletingOfRenamedMediaFiles { get; set; } = true;

        /// <summary>
        /// Read by SyncServerHelper.SeedServersFromMaster. Empty or whitespace, the default, skips
        /// seeding.
        /// </summary>
        public string SeedServerUrl { get; set; } = string.Empty;

        public string UserAgentString { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty.
        /// </summary>
        public Dictionary<string, string> RequestHeaders { get; set; } = [];
        #endregion
    }

    /// <summary>
    ///  options for the publisher buttons
    /// </summary>
    public class PublisherButtonOptions
    {
        /// <summary>
        ///  A umbraco localization key for the button, points to the published label.
        /// </summary>
        /// <remarks>
        ///  This allows us to call a button a different thing on different sites
        ///  - but still puts the content into a publish state.
        /// </remarks>
        public string PublishButtonLabelKey { get; set; }

        /// <summary>
        ///  Set the save button to hidden
        /// </summary>
        public bool HideSaveButton { get; set; }

        /// <summary>
        ///  Hide the preview (save and preview) button
        /// </summary>
        public bool HidePreviewButton { get; set; }


        /// <summary>
        ///  Hide the save/schedule option
        /// </summary>
        public bool RemoveScheduleOption { get; set; }
    }
}
