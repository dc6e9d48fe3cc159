/*
 * Describes the realtime connector. It uses the browsing and HTTP calls of its base classes and
 * supplies its identity, a config element name and the strategy names that the PublisherPipeline
 * processor runs.
 */
using Microsoft.Extensions.Logging;

using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  Pushes or pulls content/media/settings between servers
/// </summary>
public class SyncRealtimePublisher(
    SyncPublishConfigService syncPublishConfig,
    SyncServerService serverService,
    ILoggerFactory loggerFactory,
    ILogger<SyncPublisherBase> logger,
    SyncItemBrowserService browserService)
        : SyncBrowsablePublisherBase(syncPublishConfig, serverService, loggerFactory, logger, browserService), ISyncPubisher, IBrowsingPublisher
{
    public string Name => "Realtime Sync Connector";

    public string Alias => "realtime";

    public string Description => "Push and send items in 'realtime' between servers";

    public string? ConfigElement => "usync-publisher-realtime-config";

    public string Processor => "PublisherPipeline";


    /// <summary>
    /// Push and Pull get their own strategies; every other mode, SettingsPull included, gets the
    /// settings push strategy and none throws.
    /// </summary>
    public string GetStrategy(PublishMode mode)
        => mode switch
        {
            PublishMode.Push => "RealtimePushStrategy",
            PublishMode.Pull => "RealtimePullStrategy",
            _ => "RealtimeSettingsPushStrategy",
        };
}
