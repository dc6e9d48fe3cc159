using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;

using Umbraco.Cms.Core;
using Umbraco.Extensions;

using uSync.BackOffice.Models;
using uSync.Expansions.Core;

namespace uSync.Publisher
{
    /// <summary>
    ///  addon for showing uSync publish in the addons dashboard.
    /// </summary>
    public class uSyncPublisher : ISyncAddOn, ISyncExpansion
    {
        /// <summary>
        ///  the version of the uSync.Publisher app
        /// </summary>
        /// <remarks>
        ///  this returns the dll version as a string '10.0.0'
        /// </remarks>
        public static string AppVersion
            => SysVersion.ToString(3);

        /// <summary>
        ///  actual version for the dll. 
        /// </summary>
        public static System.Version SysVersion
            = typeof(uSyncPublisher).Assembly.GetName()?.Version ?? new System.Version(14, 0);

        /// <summary>
        ///  virtual folder path for the publisher components
        /// </summary>
        public static readonly string PluginFolder = "/App_Plugins/uSyncPublisher/";

        /// <summary>
        ///  name used for auth schema
        /// </summary>
        public const string AuthScheme = "uSyncPublisherAuth";

        /// <summary>
        ///  name of the management api document
        /// </summary>
        public const string ApiName = "uSyncPublisher";

        /// <summary>
        ///  version of the management api
        /// </summary>
        public const int ApiVersion = 2;

        /// <summary>
        ///  name of the app
        /// </summary>
        public const string AppName = "Publisher";

        /// <summary>
        /// Product Name
        /// </summary>
        public string Name => nameof(Publisher);

        /// <summary>
        ///  Product version
        /// </summary>
        public string Version => AppVersion;

        /// <summary>
        ///  Product Alias
        /// </summary>
        public string Alias => AppAlias;

        /// <summary>
        ///  Product Icon
        /// </summary>
        public string Icon => "icon-arrow-up";

        /// <summary>
        ///  Product view (Will be blank due to a custom external dashboard)
        /// </summary>
        public string View => string.Empty;

        /// <summary>
        ///  Name to display in the UI (Due to license this will always be Publisher)
        /// </summary>
        public string DisplayName => nameof(Publisher);

        /// <summary>
        ///  Tab order for the addon dashboard (shows after backoffice)
        /// </summary>
        public int SortOrder => 30;

        /// <summary>
        /// The Alias property returns this value, so changing it changes how the addon is
        /// identified.
        /// </summary>
        internal const string AppAlias = "publisher";
        internal const string DefaultPublisher = "realtime";
        /// <summary>
        /// This names a server, while DefaultPublisher names a publisher. The two values are not
        /// interchangeable.
        /// </summary>
        internal const string SettingsServer = "__default__";

        /// <summary>
        ///  alias of the remote browser group
        /// </summary>
        public const string RemoteBrowserGroupAlias = "uSyncBrowser";

        /// <summary>
        ///  name of the handler set used by the publisher
        /// </summary>
        public const string PublisherHandlerSet = "Publisher";

        /// <summary>
        ///  handler group used by the publisher
        /// </summary>
        public const string PublisherHandlerGroup = "All";

        /// <summary>
        /// Names of the working files, kept as constants so that code writing a file and code
        /// reading it agree on the same name.
        /// </summary>
        internal static class Files
        {
            public const string IncomingZipFile = "incoming.zip";
            public const string PullZipFile = "pull.zip";
            public const string MediaZipFile = "media.zip";
            public const string FilesZipFiles = "files.zip";
            public const string KeyJsonFile = "_keys.json";
            public const string ReportedActionsFile = "_reported.config";
        }

        internal static class Server
        {
            public const string EntityType = "sync-publisher-server";
        }

        /// <summary>
        ///  User permissions for uSync.Publisher
        /// </summary>
        internal static class Permissions
        {
            /// <summary>
            /// The head unit can push sync files to another server
            /// </summary>
            public const string Push = "uSync.UserPermission.Push";

            /// <summary>
            ///  The head unit can download sync files from another server
            /// </summary>
            public const string Pull = "uSync.UserPermission.Pull";

            /// <summary>
            ///  The user can see the pull and push buttons in the tree.
            /// </summary>
            public const string PushButton = "uSync.UserPermission.Push";

            /// <summary>
            ///  Only have read access to the pull (you can only compare)
            /// </summary>
            public const string Compare = "uSync.UserPermission.Compare";

            /// <summary>
            ///  Can access the remote browser
            /// </summary>
            public const string Browse = "uSync.UserPermission.Browse";
        }

        /// <summary>
        /// Both keys are built at compile time from the shared prefix, so changing the prefix moves
        /// both settings sections together.
        /// </summary>
        internal static class Configuration
        {
            /// <summary>
            /// The prefix ends in a colon, so appending a section name gives a nested configuration
            /// key, e.g. uSync:Publisher:Settings.
            /// </summary>
            private const string _optionsPrefix = "uSync:Publisher:";

            /// <summary>
            /// Configuration settings for the uSync.Publisher settings
            /// </summary>
            public const string PublisherSettings = _optionsPrefix + "Settings";

            /// <summary>
            /// Configuration for the Publisher HandlerSet (defaults)
            /// </summary>
            public const string HandlerSetSettings = _optionsPrefix + "Handlers";
        }

        /// <summary>
        /// The page count follows as ceil(items / size): 250 items give 3 pages at DefaultPageSize
        /// but 50 pages at MediaPageSize.
        /// </summary>
        public const int DefaultPageSize = 100;

        public const int MediaPageSize = 5;

        public int TrialPeriod => 60;

        /// <summary>
        /// Inside this class, AppName and AppAlias refer to the queue values and hide the outer
        /// AppName and AppAlias of the same names.
        /// </summary>
        public static class Queue
        {
            public const string ActionAlias = "usync-publish-action";
            public const string AppName = "uSync Queue";
            public const string AppAlias = "usync-queue";
            public const string TableName = "uSyncQueue";
        }
    }
}
