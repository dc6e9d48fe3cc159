using System.Data;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Infrastructure.Scoping;
using IScopeProvider = Umbraco.Cms.Infrastructure.Scoping.IScopeProvider;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Services;
using uSync.Publisher.Configuration.Persistance;
using uSync.Publisher.Configuration.Persistance.Repositories;
using uSync.Publisher.Models;

namespace uSync.Publisher.Configuration;

/// <summary>
///  Service that deals with the publisher configuration
/// </summary>
public class SyncPublishConfigService : SyncBaseService<SyncPublishServer, SyncPublishServerDto>
{
    private readonly SyncPublishServerRepository _serverRepository;
    private readonly IConfiguration _configuration;
    private readonly BasicAuthSettings _basicAuthSettings;

    /// <summary>
    ///  publisher specific options
    /// </summary>
    public uSyncPublisherOptions Options { get; private set; }

    /// <summary>
    ///  constructor for config service
    /// </summary>
    public SyncPublishConfigService(IScopeProvider scopeProvider, SyncPublishServerRepository serverRepository, ILogger<SyncPublishConfigService> logger, IOptionsMonitor<uSyncPublisherOptions> options, IOptionsMonitor<BasicAuthSettings> basicAuthOptions, CompleteManager completeManager, IConfiguration configuration)
        : base(scopeProvider, serverRepository, logger, completeManager, "publisher", uSyncPublisher.AppVersion)
    {
        _serverRepository = serverRepository;
        Options = options.CurrentValue;
        _basicAuthSettings = basicAuthOptions.CurrentValue;

        // Options is swapped whenever the monitored options change, so read Options at the point
        // of use rather than caching it. The basic auth settings are captured once and do not
        // follow later changes.
        options.OnChange(a => Options = a);

        _configuration = configuration;
    }

    /// <summary>
    ///  basic auth settings ( in case they are needed on the client).
    /// </summary>
    public BasicAuthSettings BasicAuthSettings => _basicAuthSettings;

    #region Gets

    /// <summary>
    ///  get all the current servers, you normally do not want the __default__ server unless 
    ///  it's needed for some specific reason.
    /// </summary>
    public IEnumerable<SyncPublishServer> GetServers(bool includeDefault = false)
    {
        // The repository fetches all rows inside this scope. Only the alias filter and the
        // ordering run when the caller enumerates. The "__default__" row holds shared default
        // settings rather than a send target, so it is left out unless asked for.
        using var scope = scopeProvider.CreateCoreScope(autoComplete: true);

        return _serverRepository
            .GetAllServers()
            .Where(x => includeDefault || x.Alias != "__default__")
            .OrderBy(x => x.SortOrder);
    }

    /// <summary>
    /// Get a server by its key. 
    /// </summary>
    public SyncPublishServer? GetByKey(Guid key)
    {
        // The final argument, true, is autoComplete, so this read-only scope completes on dispose.
        using var scope = scopeProvider.CreateCoreScope(IsolationLevel.Unspecified, RepositoryCacheMode.Unspecified, null, null, default, false, true);
        return _serverRepository.GetByKey(key);

    }

    /// <summary>
    ///  get a specific server by alias.
    /// </summary>
    public SyncPublishServer? GetByAlias(string alias)
    {
        using var scope = scopeProvider.CreateCoreScope(IsolationLevel.Unspecified, RepositoryCacheMode.Unspecified, null, null, default, false, true);
        return _serverRepository.GetByAlias(alias);
    }

    /// <summary>
    ///  get a server by its URL, we are pretty loose about urls, 
    ///  we don't want them to have to type exactly the same thing 
    ///  we have in config.
    /// </summary>
    public SyncPublishServer? GetByUrl(string url)
    {
        var servers = GetServers();
        if (servers == null) return null;

        return servers.FirstOrDefault(x => url.StartsWith(x.Url, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    ///  get server by Base URL.
    /// </summary>
    /// <remarks>
    ///   
    ///  Originally uSync server settings were built with base urls, all subsequent 
    ///  urls would append the alias of the service. 
    ///  
    ///  in V15 this has been changed so the URL is saved as the absolute URL of
    ///  the service, so our publisher sends don't have to workout what endpoint 
    ///  to hit, so the URL is relative to the root of the site.
    ///  
    /// </remarks>
    public SyncPublishServer? GetByBaseUrl(string url)
    {
        // Servers with an empty BaseUrl are skipped, because every string starts with an empty
        // prefix.
        if (string.IsNullOrEmpty(url))
            return null;

        return GetServers()
            ?.Where(x => !string.IsNullOrEmpty(x.BaseUrl) && url.StartsWith(x.BaseUrl, StringComparison.InvariantCultureIgnoreCase))
            .FirstOrDefault();
    }

    /// <summary>
    ///  Get the default options for the publisher.
    /// </summary>
    public SyncPublishServer GetDefaultOptions()
    {
        // The display fields of the stored default row are overwritten on every read but are not
        // saved back.
        var defaultOptions = GetByAlias("__default__");
        if (defaultOptions != null)
        {
            defaultOptions.Url = "__default__";
            defaultOptions.Description = "Default server settings";
            defaultOptions.Icon = "icon-server";
            return defaultOptions;
        }

        // No default row has been saved yet, so one is built in memory: pull off, push on, and the
        // publisher taken from Options.
        return new SyncPublishServer
        {
            Name = "__default__",
            Alias = "__default__",
            Url = "__default__",
            Description = "Default server settings",
            Icon = "icon-server",
            PullEnabled = false,
            PushEnabled = true,
            AllowedServers = [],
            SendSettings = new uSyncSendSettings(),
            Publisher = Options.Publisher
        };
    }


    /// <summary>
    ///  Set the default settings so they are correct.
    /// </summary>
    public SyncPublishServer SaveDefaultOptions(SyncPublishServer server)
    {
        // Identity fields are forced so the default always saves under the "__default__" alias.
        // SaveServer then updates the single existing default row instead of adding another.
        server.Alias = "__default__";
        server.Name = "__default__";
        server.Icon = "icon-server color-red";
        server.BaseUrl = string.Empty;
        server.Url = string.Empty;

        server.Publisher ??= Options.Publisher;
        server.PublisherSettings ??= new Dictionary<string, object>();
        server.AllowedServers ??= [];

        return SaveServer(server);
    }

    /// <summary>
    /// Get eh list of allowed servers for this server.
    /// </summary>
    /// <remarks>
    /// 
    ///  All Servers are set in the default options but we can
    ///  restrict which servers this server can call.  This 
    ///  method returns the list of allowed servers for this server.
    /// 
    /// </remarks>
    public IEnumerable<SyncPublishServer> GetAllowedServers(PublishMode mode, SyncPublishServer? currentServer)
    {
        // With a current server, only aliases flagged for the requested mode are kept. They are
        // matched against the stored servers, so aliases of deleted servers drop out. With no
        // current server, every non-default server is returned.
        if (currentServer is not null)
        {
            var configuredServers = (currentServer.AllowedServers ?? [])
                .Where(x => (mode == PublishMode.Pull && x.Pull)
                    || (mode == PublishMode.Push && x.Push))
                .Select(x => x.Alias);

            return GetServers()
                .Where(x => configuredServers.Contains(x.Alias));
        }

        return GetServers();
    }
    #endregion

    #region Saves

    /// <summary>
    ///  Save the server to the DB table.
    /// </summary>
    public SyncPublishServer SaveServer(SyncPublishServer server)
    {
        // Upsert keyed on alias: an existing row keeps its stored Id and Key, so references to it
        // by Key stay valid and any Id or Key on the passed object is overwritten. A new alias
        // gets Id 0 and a fresh Key, so the repository inserts it.
        using var scope = scopeProvider.CreateCoreScope(IsolationLevel.Unspecified, RepositoryCacheMode.Unspecified, null, null, null, false, true);

        var exists = _serverRepository.GetByAlias(server.Alias);
        if (exists is not null)
        {
            server.Id = exists.Id;
            server.Key = exists.Key;

            return _serverRepository.Save(server);
        }

        server.Id = 0;
        server.Key = Guid.NewGuid();
        return _serverRepository.Save(server);
    }

    /// <summary>
    ///  Delete a server from the DB table.
    /// </summary>
    public bool DeleteServer(Guid key)
    {
        string? serverAlias = null;

        // The scope is disposed before RemoveFromServers runs, so the delete is not held open
        // while other servers are re-saved. The method returns true only if a row with this key
        // existed.
        using (var scope = scopeProvider.CreateCoreScope(IsolationLevel.Unspecified, RepositoryCacheMode.Unspecified, null, null, null, false, true))
        {
            var exists = _serverRepository.GetByKey(key);
            if (exists is not null)
            {
                serverAlias = exists.Alias;
                _serverRepository.Delete(exists.Id);
            }
        }

        if (serverAlias is not null)
            RemoveFromServers(serverAlias);

        return serverAlias is not null;
    }

    /// <summary>
    ///  Save a servers sort order value.
    /// </summary>
    /// <remarks>
    ///  This is called by the management endpoints when servers 
    ///  are re-ordered in the management UI.
    ///  
    ///  Sort order decides where it sits in the list.
    /// </remarks>
    public void SetServerOrder(string alias, int order)
    {
        using var scope = scopeProvider.CreateCoreScope(IsolationLevel.Unspecified, RepositoryCacheMode.Unspecified, null, null, null, false, true);

        // An unknown alias is ignored without error.
        var exists = _serverRepository.GetByAlias(alias);
        if (exists is not null)
        {
            exists.SortOrder = order;
            _serverRepository.Save(exists);
        }
    }


    /// <summary>
    /// Remove a deleted server from any other servers that have it listed.
    /// </summary>
    public bool RemoveFromServers(string alias)
    {
        // Strips the alias from every server's allowed list and saves only the servers that
        // changed. The alias comparison is ordinal. The method always returns true.
        var servers = GetAll();
        foreach (var remote in servers)
        {
            if (remote.AllowedServers?.Any(x => x.Alias.Equals(alias)) == true)
            {
                var updated = remote.AllowedServers!.ToList();
                updated.RemoveAll(x => x.Alias.Equals(alias));
                remote.AllowedServers = updated;
                Save(remote);
            }
        }

        return true;
    }
    #endregion

    /// <summary>
    /// A per-server config key overrides the global value. For example,
    /// uSync:Publisher:Servers:live:AppId is used before Options.AppId.
    /// </summary>
    public string GetAppId(string serverName)
        => _configuration.GetValue($"uSync:Publisher:Servers:{serverName}:AppId", Options.AppId);

    public string GetAppKey(string serverName)
        => _configuration.GetValue($"uSync:Publisher:Servers:{serverName}:AppKey", Options.AppKey);
}
