/*
 * Defines an interactive pull strategy with the same action order as RealtimePullStrategy, except
 * that no language import action is included.
 */
using Jumoo.Processing.Core.Processing.Strategy;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;

using uSync.Expansions.Core.Strategies;
using uSync.Publisher.Configuration;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Strategy;

namespace uSync.Publisher.Strategies.Strategy.Interactive;

/// <summary>
///  Realtime sync from another server.
/// </summary>
[uSyncStrategyRequirements("uSync.UserPermission.Pull")]
public class RealtimeSettingsPullStrategy : PublisherStrategyPullBase, IProcessingStrategy
{
    public string Alias => "RealtimeSettingsPullStrategy";

    public RealtimeSettingsPullStrategy(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<RealtimePullStrategy> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    /// <summary>
    /// Config import, pull export, report, restore point, pull import and result run in that order;
    /// the restore point action is keyed by StepNames.CreateRestorePoint in _sharedActions.
    /// </summary>
    protected override void InitializeActions()
    {
        _actions.AddRange([
            _sharedActions["import.config"],
            _sharedActions[ActionNames.PullExport],
            _sharedActions["import.report"],
            _sharedActions[StepNames.CreateRestorePoint],
            _sharedActions[ActionNames.PullImport],
            _sharedActions["import.result"]
        ]);
    }
}
