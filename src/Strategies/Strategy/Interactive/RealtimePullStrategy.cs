/*
 * Defines the interactive pull strategy: config and languages are imported, the pull export runs,
 * a report is produced, then a restore point action runs before the pull import and the result
 * action.
 */
using Jumoo.Processing.Core.Processing.Strategy;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;

using uSync.Expansions.Core.Strategies;
using uSync.Publisher.Configuration;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Strategy;
using uSync.Publisher.Strategies.Strategy.Interactive;

namespace uSync.Publisher.Strategies.Strategy.Interactive;

/// <summary>
///  Realtime sync from another server.
/// </summary>
[uSyncStrategyRequirements("uSync.UserPermission.Pull")]
public class RealtimePullStrategy : PublisherStrategyPullBase, IProcessingStrategy
{
    public RealtimePullStrategy(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<RealtimePullStrategy> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    public string Alias => "RealtimePullStrategy";

    /// <summary>
    /// Compared with BackgroundPullStrategy this adds the report and restore point actions and has
    /// no send-to-background action; the restore point action is stored in _sharedActions under the
    /// StepNames.CreateRestorePoint key.
    /// </summary>
    protected override void InitializeActions()
    {
        _actions.AddRange([
            _sharedActions["import.config"],
            _sharedActions["import.language"],
            _sharedActions[ActionNames.PullExport],
            _sharedActions["import.report"],
            _sharedActions[StepNames.CreateRestorePoint],
            _sharedActions[ActionNames.PullImport],
            _sharedActions["import.result"]
        ]);
    }
}
