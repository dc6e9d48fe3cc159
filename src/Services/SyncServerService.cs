using System.Collections.Generic;

using uSync.Publisher.Configuration;
using uSync.Publisher.Models;

namespace uSync.Publisher.Services;

/// <summary>
///  service for retreiving server configuration
/// </summary>
public class SyncServerService
{
    /// <summary>
    /// All lookups go to the publisher configuration service. A null url returns null without
    /// consulting it. GetServerByAllUrls tries an exact url match before a base-url match, and
    /// GetDefaultServer returns null when no default is set.
    /// </summary>
    private SyncPublishConfigService _publishConfig;

    /// <summary>
    ///  constructor
    /// </summary>
    public SyncServerService(SyncPublishConfigService publishConfigService)
    {
        _publishConfig = publishConfigService;
    }

    /// <summary>
    ///  get a single server by key
    /// </summary>
    public SyncPublishServer? GetServer(Guid key)
        => _publishConfig.GetByKey(key);

    /// <summary>
    ///  get a single server by the Alias
    /// </summary>
    public SyncPublishServer? GetServer(string alias, bool includeDisabled = false)
        => _publishConfig.GetByAlias(alias);

    /// <summary>
    ///  get a single server by the url
    /// </summary>
    public SyncPublishServer? GetServerByUrl(string url, bool includeDisabled = false)
        => (url != null) ? _publishConfig.GetByUrl(url) : null;


    /// <summary>
    ///  get server by url match checks defaults and non default server
    /// </summary>
    public SyncPublishServer? GetServerByAllUrls(string url, bool includeDisabled = false)
        => GetServerByUrl(url, includeDisabled) ?? _publishConfig.GetByBaseUrl(url);

    /// <summary>
    ///  gets a list of servers
    /// </summary>
    public IEnumerable<SyncPublishServer> GetServers(PublishMode mode)
        => _publishConfig.GetServers(false);


    /// <summary>
    ///  returns a list of servers that you are allowed to see
    ///  based on the current server you are on
    /// </summary>
    public IEnumerable<SyncPublishServer> GetAllowedServers(
        PublishMode mode,
        SyncPublishServer currentServer)
            => _publishConfig.GetAllowedServers(mode, currentServer);

    /// <summary>
    ///  gets the default server (if one is set);
    /// </summary>
    public SyncPublishServer? GetDefaultServer()
        => _publishConfig.GetDefaultOptions();
}
