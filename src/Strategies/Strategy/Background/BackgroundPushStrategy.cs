/*
 * Defines a scheduled push strategy whose export and import come from the background push actions
 * added in BackgroundStrategyBase instead of the interactive push actions.
 */
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;
using Jumoo.Processing.Core.Processing.Strategy;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;

using uSync.Expansions.Core.Strategies;
using uSync.Publisher.Configuration;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Strategy;

namespace uSync.Publisher.Strategies.Strategy.Background;

/// <summary>
///  Background (scheduled) push to another server.
/// </summary>
[uSyncStrategyRequirements("uSync.UserPermission.Push")]
public class BackgroundPushStrategy : BackgroundStrategyBase, IProcessingStrategy
{
    public string Alias => "BackgroundPushStrategy";

    public BackgroundPushStrategy(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<PublisherStrategyPushBase> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    /// <summary>
    /// The push export runs before send-to-background, the reverse of BackgroundPullStrategy, so
    /// content is calculated, exported and its files pushed before the hand-off, and only the
    /// import action follows it; no report action sits between them.
    /// </summary>
    protected override void InitializeActions()
    {
        _actions.AddRange([
            _sharedActions["import.config"],
            _sharedActions["import.language"],
            _sharedActions[BackgroundActions.PushExport],
            _sharedActions["send-to-background"],
            _sharedActions[BackgroundActions.PushImport],
            _sharedActions["import.result"],
        ]);
    }
}
