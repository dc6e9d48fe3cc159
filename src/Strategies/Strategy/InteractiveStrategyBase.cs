/*
 * Adds helpers for interactive publishing on top of PublisherStrategyBase. It decides, per server
 * and per item, whether the front end should offer the variant picker or scheduling. It also holds
 * the action and step names that derived strategies share. Once a job's pipeline has run, it
 * removes the job's local temp folder and asks the remote server to clean up as well.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Sync;
using uSync.Expansions.Core.Authorization;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.Strategies.Models;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Models;

using Constants = uSync.Publisher.Configuration.Constants;

namespace uSync.Publisher.Strategies.Strategy;

/// <summary>
///  Strategy base class (with steps) - allows for interactive publishing 
///  jobs, inherits from the base, but is used when the publishing output is 
///  more visible to the front end (like realtime / website publishing)
///  rather than background jobs which dont need as much visual feedback
/// </summary>
public abstract class InteractiveStrategyBase : PublisherStrategyBase
{
    /// <summary>
    /// Used by Clean to delete the local temp folder, which is keyed by the request id.
    /// </summary>
    protected readonly SyncPublishService PublishService;
    /// <summary>
    /// Used by ShouldShowVariants to load a content item so its content type's culture variance can
    /// be checked.
    /// </summary>
    protected readonly IContentService ContentService;

    protected InteractiveStrategyBase(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<InteractiveStrategyBase> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(serverService, loggerFactory, logger, syncPublishConfig, userService)
    {
        PublishService = publishService;
        ContentService = contentService;
    }

    /// <summary>
    ///  should we show the variant dialog
    /// </summary>
    protected bool ShouldShowVariants(SyncPublishServer server, Udi? udi)
    {
        if (udi == null) return false;

        // Only content and dictionary items can offer variants; every other entity type, and any
        // Udi that is not a GuidUdi, returns false.
        if (udi.IsContent() || udi.IsDictionary())
        {
            if (udi is GuidUdi guidUdi)
            {
                // When the server's publisher settings do not contain "selectVariants", it
                // defaults to true, so the picker is shown unless a server turns it off.
                var show = server.PublisherSettings.ValueOrDefault("selectVariants", true);

                if (udi.IsContent() && show == true)
                {
                    // Content needs one more check: the item must exist and its content type must
                    // vary by culture. For example, an invariant page returns false even when
                    // "selectVariants" is true. Dictionary items skip this lookup and return the
                    // setting as it stands.
                    var content = ContentService.GetById(guidUdi.Guid);
                    if (content == null || content.ContentType.VariesByCulture() == false)
                        return false;
                }

                return show;
            }
        }

        return false;
    }

    protected static bool ShouldEnableScheduling(SyncPublishServer server, Udi? udi)
    {
        // Scheduling is opt-in. It is offered only for content, and the "canSchedule" setting
        // defaults to false when the server does not set it.
        if (udi == null || !udi.IsContent()) return false;
        return server.PublisherSettings.ValueOrDefault("canSchedule", false);
    }

    /// <summary>
    ///  common action names
    /// </summary>
    protected static class ActionNames
    {
        /// <summary>
        /// Action names are separate from the step names. ActionNames.PushExport is "push-export",
        /// while StepNames.PushExport is "export", so do not use one set in place of the other.
        /// </summary>
        public static string PushExport = "push-export";
        public static string PushImport = "push-import";

        public static string PullExport = "pull-export";
        public static string PullImport = "pull-import";
    }

    /// <summary>
    ///  default step names
    /// </summary>
    protected static class StepNames
    {
        // export 
        public static string Calculate = "calculate";
        /// <summary>
        /// Step names are plain strings that the pipeline matches on, so changing a value changes
        /// which step runs.
        /// </summary>
        public static string Dependencies = "dependencies";
        public static string PushExport = "export";
        public static string PushFiles = "export-files";
        public static string WebsiteFiles = "website-files";
        public static string PushToServer = "push-to-server";

        // report
        public static string RunReport = "run-report";
        public static string ReportFiles = "report-files";
        public static string GetReport = "get-report";
        public static string CleanReport = "clean-report";

        // import steps
        public static string CreateRestorePoint = "create-restore-point";
        public static string PushRequiredMedia = "push-required-media";

        public static string PushRequiredInlineMedia = "push-required-inline-media";
        public static string PushImportMedia = "push-import-media";

        public static string PushRequiredFiles = "push-required-files";
        public static string PushImportFiles = "push-import-files";

        public static string PushPublish = "push-publish";
        public static string PushFinalize = "push-finalize";
        public static string PushGetResults = "push-get-results";
        public static string PushClean = "push-clean";

        // pull specific steps
        public static string PullFetch = "pull-fetch";
        public static string PullExport = "pull-export";
        public static string PullHashFiles = "hash-files";

        public static string PullReport = "pull-report";
        public static string PullReportFiles = "pull-report-files";
        public static string PullGetReport = "pull-get-report";
        public static string PullCleanReport = "pull-clean-report";

        public static string PullMedia = "pull-media";
        public static string PullInlineMedia = "pull-inline-media";
        public static string PullImportMedia = "pull-import-media";

        public static string PullFiles = "pull-files";
        public static string PullImportFiles = "pull-import-files";

        public static string PullImportPublish = "pull-import-publish";
        public static string PullImportFinalize = "pull-import-finalize";
        public static string PullImportResults = "pull-import-results";
    }

    /// <summary>
    ///  per step cleanup - removes any temp folders created by the steps 
    ///  after the pipeline has been run
    /// </summary>
    /// <remarks>
    ///  steps that keep temp data should implement this - and clear up
    ///  the temp data at this point.
    /// </remarks>
    public async Task<bool> Clean(IProcessingBundle bundle)
    {
        Logger.LogDebug("Cleaning up {Id}", bundle.Request.Id);
        // The local folder is cleared before the remote call, so local temp data is removed even
        // if the remote server cannot be reached.
        PublishService.CleanFolder(bundle.Request.Id);
        try
        {
            // A failure on the remote server is logged as a warning and not rethrown, so Clean
            // returns true whether or not the remote cleanup worked.
            await RemoteProcessingStep(bundle, "Clean");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to clean job from remote server");
        }
        return true;
    }
}
