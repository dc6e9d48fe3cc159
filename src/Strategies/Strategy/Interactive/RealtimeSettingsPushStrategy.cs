/*
 * Defines an interactive push strategy matching RealtimePushStrategy but without the language
 * import action.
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
///  Realtime sync to another server.
/// </summary>
[uSyncStrategyRequirements("uSync.UserPermission.Push")]
public class RealtimeSettingsPushStrategy : PublisherStrategyPushBase, IProcessingStrategy
{
    public string Alias => "RealtimeSettingsPushStrategy";

    public RealtimeSettingsPushStrategy(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<RealtimePushStrategy> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    /// <summary>
    /// Actions run as config import, push export, report, push import and result; as with the other
    /// push strategies there is no restore point action.
    /// </summary>
    protected override void InitializeActions()
    {
        _actions.AddRange([
            _sharedActions["import.config"],
            _sharedActions[ActionNames.PushExport],
            _sharedActions["import.report"],
            _sharedActions[ActionNames.PushImport],
            _sharedActions["import.result"]
        ]);
    }
}
