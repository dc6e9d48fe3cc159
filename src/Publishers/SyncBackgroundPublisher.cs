/*
 * Describes the background connector. It uses the browsing and HTTP calls of its base classes and
 * supplies only its identity and the strategy names that the PublisherPipeline processor runs for
 * each mode.
 */
using System;

using Microsoft.Extensions.Logging;

using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  The background push / pull server
/// </summary>
public class SyncBackgroundPublisher(
    SyncPublishConfigService syncPublishConfig,
    SyncServerService serverService,
    ILoggerFactory loggerFactory,
    ILogger<SyncPublisherBase> logger,
    SyncItemBrowserService browserService)
        : SyncBrowsablePublisherBase(syncPublishConfig, serverService, loggerFactory, logger, browserService), ISyncPubisher, IBrowsingPublisher
{
    public string Name => "Background Sync Connector";

    public string Alias => "background";

    public string Description => "Push and pull items via a background queue";

    /// <summary>
    /// Null, so no config element is named for this publisher.
    /// </summary>
    public string? ConfigElement => null;

    public string Processor => "PublisherPipeline";

    /// <summary>
    /// Content push and pull use background strategies, while settings push and pull use the
    /// realtime settings strategies; any other mode throws.
    /// </summary>
    public string GetStrategy(PublishMode mode)
        => mode switch
        {
            PublishMode.Pull => "BackgroundPullStrategy",
            PublishMode.Push => "BackgroundPushStrategy",
            PublishMode.SettingsPush => "RealtimeSettingsPushStrategy",
            PublishMode.SettingsPull => "RealtimeSettingsPullStrategy",
            _ => throw new InvalidOperationException("Invalid mode")
        };
}
