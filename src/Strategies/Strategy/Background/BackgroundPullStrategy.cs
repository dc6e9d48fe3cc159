/*
 * Defines a scheduled pull strategy whose action list imports config and languages, hands off to
 * the background, then runs the pull export and the pull import before the result action.
 */
using Jumoo.Processing.Core.Processing.Strategy;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;

using uSync.Expansions.Core.Strategies;
using uSync.Publisher.Configuration;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Strategy;

namespace uSync.Publisher.Strategies.Strategy.Background;

/// <summary>
///  Background (scheduled) pull from another server.
/// </summary>
[uSyncStrategyRequirements("uSync.UserPermission.Pull")]
public class BackgroundPullStrategy : PublisherStrategyPullBase, IProcessingStrategy
{
    public BackgroundPullStrategy(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<PublisherStrategyPushBase> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService,
              serverService,
              loggerFactory,
              logger,
              syncPublishConfig,
              contentService,
              userService)
    { }

    public string Alias => "BackgroundPullStrategy";

    /// <summary>
    /// Unlike RealtimePullStrategy there is no report or restore point action, and
    /// send-to-background comes before the pull export, so both the export and the import follow
    /// the hand-off. Every key here is read from _sharedActions, so each must have been added there
    /// beforehand.
    /// </summary>
    protected override void InitializeActions()
    {
        _actions.AddRange([
            _sharedActions["import.config"],
            _sharedActions["import.language"],
            _sharedActions["send-to-background"],
            _sharedActions[ActionNames.PullExport],
            _sharedActions[ActionNames.PullImport],
            _sharedActions["import.result"]
        ]);
    }
}
