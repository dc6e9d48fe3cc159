using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using uSync.Publisher.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  Returns a publisher based on name or server alias
/// </summary>
public class SyncPublisherFactory(SyncPublisherCollection publishers, ILogger<SyncPublisherFactory> logger, SyncServerService serverService)
{
    private readonly SyncPublisherCollection _publishers = publishers;
    private readonly ILogger<SyncPublisherFactory> _logger = logger;
    private readonly SyncServerService _serverService = serverService;

    /// <summary>
    /// Expects a publisher with the alias "realtime" to be registered. Without one, this returns
    /// null despite the return type.
    /// </summary>
    public ISyncPubisher GetDefault() => _publishers.GetByAlias("realtime")!;
    /// <summary>
    /// A new list, so callers can change it without touching the collection.
    /// </summary>
    public List<ISyncPubisher> GetPublishers() => [.. _publishers];

    public ISyncPubisher? GetPublisherByAlias(string alias) => _publishers.GetByAlias(alias);

    /// <summary>
    /// Unknown servers and unknown publisher aliases both fall back to the default publisher.
    /// </summary>
    public ISyncPubisher? GetPublisherByServer(string serverAlias)
    {
        var server = _serverService.GetServer(serverAlias);
        if (server is null)
            return GetDefault();

        // return either the publisher by the alias, or the default publisher. 
        return _publishers.GetByAlias(server.Publisher) ?? GetDefault();
    }
}
