/*
 * Exposes the back-office API for publishing servers: checking whether a URL or a configured
 * server responds, listing the servers the current user may push to or pull from, loading one
 * server for editing, and saving, copying, deleting and reordering servers. Reads mostly go
 * through the server service, writes through the publish config service, and servers leave as
 * SyncPublishServerView objects. Saving a new server also gives it an allowed list of all other
 * servers and adds it to each of their lists, so servers start out able to push and pull both
 * ways. Endpoints that change configuration require the PublisherTreeAccess policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Helpers;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Publishers;
using uSync.Publisher.Services;

namespace uSync.Publisher.Controllers.Servers;

using uSync.Publisher.Controllers.Servers.Models;

[ApiExplorerSettings(GroupName = "Servers")]
public class PublisherServerController : uSyncPublisherControllerBase
{
    private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly IUserGroupService _userGroupService;
    /// <summary>
    /// Resolves the publisher implementation by default, by server or by alias; status checks,
    /// views and saves all go through it.
    /// </summary>
    private readonly SyncPublisherFactory _connectorFactory;

    public PublisherServerController(

        CompleteManager manager,
        IHostingEnvironment hostingEnvironment,
        IOptionsMonitor<GlobalSettings> globalSettings,

        SyncPublishConfigService  publishConfig,
        SyncServerService serverService,

        IBackOfficeSecurityAccessor backOfficeSecurityAccessor,
        IShortStringHelper shortStringHelper,
        IUserGroupService userGroupService,
        SyncPublisherFactory syncConnectorFactory)
        : base(manager, hostingEnvironment, globalSettings, publishConfig, serverService)
    {
        _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        _shortStringHelper = shortStringHelper;
        _userGroupService = userGroupService;

        _connectorFactory = syncConnectorFactory;
    }

    /// <summary>
    ///  Tests if we find a valid uSyncPublisher at the url given.
    /// </summary>
    [HttpGet("CheckServerUrl")]
    [ProducesResponseType<uSyncPublishServerStatus>(StatusCodes.Status200OK)]
    public async Task<uSyncPublishServerStatus> CheckServerUrl(string url)
    {
        // Starts as UnknownServer so that, when no default publisher exists, the result is
        // UnknownServer with a message.
        var status = SyncServerStatus.UnknownServer;
        var message = string.Empty;

        var publisher = _connectorFactory.GetDefault();
        if (publisher != null)
        {
            status = await publisher.GetServerStatusByUrl(url);
        }
        else
        {
            message = "Unable to find a default connector";
        }

        // Enabled relies on enum order: any status at or above Ready counts as usable, so statuses
        // declared after Ready are treated as working servers.
        return new uSyncPublishServerStatus()
        {
            Status = status,
            Enabled = status >= SyncServerStatus.Ready,
            Message = message
        };

    }

    /// <summary>
    ///  Test the server is registered and we can connect to it.
    /// </summary>
    [HttpGet("CheckServer")]
    [ProducesResponseType<uSyncPublishServerStatus>(StatusCodes.Status200OK)]
    public async Task<uSyncPublishServerStatus> CheckServer(string server)
    {
        var message = "";
        SyncServerStatus status;
        var serverconfig = _serverService.GetServer(server, true);
        // The configuration lookup comes first, so an unknown alias yields UnknownServer without
        // reaching a publisher; a known server with no publisher yields NoPublisher.
        if (serverconfig == null)
        {
            status = SyncServerStatus.UnknownServer;
            message = $"Server {server} cannot be found in the configuration";
        }
        else
        {
            var publisher = _connectorFactory.GetPublisherByServer(server);
            if (publisher != null)
            {
                status = await publisher.GetServerStatus(server);
            }
            else
            {
                status = SyncServerStatus.NoPublisher;
                message = $"Cannot find publisher for {server}";
            }
        }

        return new uSyncPublishServerStatus()
        {
            Enabled = status >= SyncServerStatus.Ready,
            Status = status,
            Message = message
        };
    }

    /// <summary>
    ///  bulk request removes a bunch of front-end work.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpPost("GetAvailableServers")]
    [ProducesResponseType<IEnumerable<SyncPublishServerView>>(StatusCodes.Status200OK)]
    public IActionResult GetAvailableServers(SyncPublishAvailableServerRequest request)
    {
        // Unlicensed installs get an empty list rather than an error.
        if (!IsLicenced())
            return Ok(Enumerable.Empty<SyncPublishServerView>());

        // With no Udi the mode and enabled flag go straight to GetServers; EntityType is not read.
        if (request.Udi is null) return Ok(GetServers(request.Mode.ToString(), request.EnabledOnly));

        Udi umbUdi;
        // A Udi that still fails to parse after client-side cleaning throws
        // InvalidOperationException, failing the whole request instead of returning an empty list.
        if (!UdiParser.TryParse(uSyncEntityTypeHelper.CleanClientUdi(request.Udi), out umbUdi))
        {
            throw new InvalidOperationException("Invalid Udi");
        }

        return Ok(GetServers(
            request.Mode.ToString(),
            request.EnabledOnly));
    }

    /// <summary>
    ///  get the available servers, that you can add stuff to.
    /// </summary>
    /// <param name="action"></param>
    /// <returns></returns>
    [HttpGet("GetServers")]
    [ProducesResponseType<IEnumerable<SyncPublishServerView>>(StatusCodes.Status200OK)]
    public IEnumerable<SyncPublishServerView> GetServers(
        [FromQuery]string action = "push",
        bool enabledOnly = true)
    {
        // The current site's URL is matched against every configured server's URLs to find which
        // server this site is; that server, possibly null, is what GetAllowedServers works from.
        var url = GetUmbracoUrl();

        // The action text is searched, not matched exactly: if both words appear "push" wins,
        // "pull" alone gives Pull, and anything else, including "Any", falls back to Push.
        // GetAvailableServers passes the enum name, so Pull arrives as "Pull" and matches
        // case-insensitively.
        var mode = action.Contains("push", StringComparison.InvariantCultureIgnoreCase) ? PublishMode.Push
            : action.Contains("pull", StringComparison.InvariantCultureIgnoreCase) ? PublishMode.Pull
            : PublishMode.Push;

        var currentServer = _serverService.GetServerByAllUrls(url, false);

        // enabledOnly controls only the user-group check; false returns every allowed server
        // whatever its groups.
        return _serverService.GetAllowedServers(mode, currentServer)
            .Where(x => enabledOnly == false || UserInValidGroup(x))
            .Select(x => new SyncPublishServerView(x));
    }

    [HttpGet("GetAllServers")]
    [ProducesResponseType<IEnumerable<SyncPublishServerView>>(StatusCodes.Status200OK)]
    public IEnumerable<SyncPublishServerView> GetAllServers(
        bool enabledOnly = true)
    {
        return _serverService.GetServers(PublishMode.Any)
            .Where(x => enabledOnly == false || UserInValidGroup(x))
            .Select(x => new SyncPublishServerView(x));
    }


    /// <summary>
    /// A server with no user groups is open to everyone. Otherwise the current user must share at
    /// least one group with it; with no signed-in user the group list is empty and access is
    /// denied. E.g. server groups A and B with a user in B gives true.
    /// </summary>
    private bool UserInValidGroup(SyncPublishServer server)
    {
        if (server.SendSettings?.UserGroups?.Length > 0)
        {
            var currentUserGroups = _backOfficeSecurityAccessor.BackOfficeSecurity?.CurrentUser?.Groups.Select(x => x.Key) ?? Array.Empty<Guid>();
            return server.SendSettings.UserGroups.ContainsAny(currentUserGroups);
        }

        return true;
    }

    [HttpGet("GetServerByUrl")]
    [ProducesResponseType<SyncPublishServerView>(StatusCodes.Status200OK)]
    public SyncPublishServerView? GetServerByUrl(string url)
        => GetServerView(_serverService.GetServerByUrl(url, false));

    /// <summary>
    /// An unknown or empty key falls back to the default server, so the editor gets a model
    /// whenever a default exists.
    /// </summary>
    [HttpGet("GetServer")]
    [ProducesResponseType<SyncPublishServerView>(StatusCodes.Status200OK)]
    public SyncPublishServerView? GetServer(Guid key)
        => GetServerView(_serverService.GetServer(key) ?? _serverService.GetDefaultServer());


    /// <summary>
    /// Updates the name and icon of each allowed-server entry returned for this server from
    /// GetServerInfo by alias, then builds the view and adds the publisher's config element.
    /// </summary>
    private SyncPublishServerView? GetServerView(SyncPublishServer? server)
    {
        if (server is null) return null;

        // Update the names and icons
        var allowedServers = _publishConfig.GetAllowedServers(PublishMode.Any, server);
        if (allowedServers is not null)
        {
            foreach (var allowedServer in allowedServers)
            {
                (allowedServer.Name, allowedServer.Icon) = GetServerInfo(allowedServer.Alias);
            }
        }

        var view = new SyncPublishServerView(server);
        var publisher = _connectorFactory.GetPublisherByServer(server.Alias);
        // A server whose publisher cannot be resolved gets an empty config element.
        view.PublisherConfig = publisher?.ConfigElement ?? string.Empty;

        return view;
    }

    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpPost("SaveServer")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool SaveServer(SyncPublishServerView model)
    {
        // got a server model. 
        SyncPublishServer? server = null;
        var isNew = false;

        // An empty key, or a key matching no stored server, takes the create path below.
        if (model.Key != Guid.Empty)
        {
            server = _serverService.GetServer(model.Key);
        }

        var allowedServers = new List<uSyncAllowedServer>();

        // "__blank__" asks for a random icon: ordering by fresh GUIDs shuffles the default list
        // and its first entry is used.
        if (model.Icon == "__blank__")
        {
            model.Icon = _defaultIcons
                .OrderBy(x => Guid.NewGuid())
                .FirstOrDefault() ?? "icon-bug";
        }

        // Spaces, slashes, backslashes and quotes are stripped from both ends, e.g. ' "/remote/" '
        // becomes remote; null becomes empty.
        model.Url = model.Url?.Trim(' ', '/', '\\', '"') ?? "";

        // A new server starts with every other configured server, except the "__default__" entry,
        // in its allowed list with push and pull on, unless the model supplies its own list.
        if (server == null)
        {
            // not found, we create a new one.
            isNew = true;

            // New servers go after all existing ones: with 3 servers configured the new one gets
            // sort order 4.
            server = new SyncPublishServer
            {
                Key = Guid.NewGuid(),
                Alias = model.Alias,
                Icon = model.Icon,
                Name = model.Name,
                Url = model.Url,
                SortOrder = _serverService.GetServers(PublishMode.Any).Count() + 1,
            };

            // When Adding a new server - we add it for this server to all our other servers (this makes it easier for people)
            allowedServers = _publishConfig.GetAll()
                .Where(x => x.Alias != server.Alias && x.Alias != "__default__")
                .Select(x => new uSyncAllowedServer()
                {
                    Alias = x.Alias,
                    Icon = x.Icon,
                    Name = x.Name,
                    Pull = true, // we allow pulls both ways.
                    Push = true
                }).ToList();
        }
        else
        {
            // Existing servers take their sort order from the model; new ones keep the computed
            // value.
            server.SortOrder = model.SortOrder;
        }

        server.PushEnabled = model.Enabled;
        server.Alias = model.Alias;
        server.Name = model.Name;
        // A blank icon falls back here, after the "__blank__" substitution above.
        server.Icon = !string.IsNullOrWhiteSpace(model.Icon) ? model.Icon : "icon-infinity color-blue";
        server.Description = model.Description;
        // Send settings are rebuilt from the edited options, or replaced by a fresh
        // uSyncSendSettings when none are sent, so stored values, user groups included, do not
        // carry over.
        server.SendSettings = model.SendSettings?.ToSendSettings() ?? new uSyncSendSettings();
        server.Url = model.Url;
        server.PullEnabled = model.PullEnabled;
        server.PublisherSettings = model.PublisherSettings;
        // A non-empty list from the model wins; otherwise a new server gets the generated list and
        // an existing one gets an empty list.
        server.AllowedServers = model.AllowedServers?.Count > 0 ? model.AllowedServers : allowedServers;
        server.BaseUrl = model.BaseUrl;

        // Groups are copied only when non-empty; an empty array leaves whatever the new
        // SendSettings already holds.
        if (model.UserGroups?.Length > 0)
        {
            // we have send options.
            server.SendSettings.UserGroups = model.UserGroups;
        }

        // An unknown publisher alias leaves the server's publisher unchanged.
        var publisher = _connectorFactory.GetPublisherByAlias(model.Publisher);
        if (publisher != null)
            server.Publisher = publisher.Alias;


        // The server is saved before the others are updated, so a failure while linking it still
        // leaves the new server stored.
        _publishConfig.SaveServer(server);

        if (isNew)
        {
            // this handles adding a new server, to all other servers config (making it easier for users)
            AddToAllServers(server);
        }

        return true;
    }

    /// <summary>
    /// Adds the saved server, with push and pull on, to the allowed list of every other server that
    /// lacks it, saving each changed server separately. Aliases compare with case-sensitive ordinal
    /// equality.
    /// </summary>
    private void AddToAllServers(SyncPublishServer server)
    {
        var allOtherServers = _publishConfig.GetAll().Where(x => !x.Alias.Equals(server.Alias));
        foreach (var s in allOtherServers)
        {
            if (!s.AllowedServers.Any(x => x.Alias.Equals(server.Alias)))
            {
                // add the group to this server. 
                var list = s.AllowedServers.ToList();
                list.Add( new uSyncAllowedServer()
                {
                    Alias = server.Alias,
                    Name = server.Name,
                    Icon = server.Icon,
                    Pull = true,
                        Push = true
                });

                s.AllowedServers = list;
                _publishConfig.Save(s);
            }
        }
    }

    /// <summary>
    /// Pool that SaveServer picks from when the icon is "__blank__".
    /// </summary>
    public static string[] _defaultIcons = [
        "icon-server color-blue",
        "usync-logo",
        "icon-app",
        "icon-award color-yellow",
        "icon-box",
        "icon-target color-red",
        "icon-sprout color-green",
        "icon-cloud-drive color-red",
        "icon-display",
        "icon-cloud color-blue",
        "icon-home color-light-blue",
    ];



    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpPost("CopyServer")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool CopyServer(SyncPublishServerCopyView model)
    {
        // The fetched server is modified and saved as a new entry: Id is cleared, a new Key issued
        // and the alias derived from the new name, while every other setting, allowed servers
        // included, is carried over. Unlike SaveServer, the copy is not added to other servers'
        // allowed lists.
        var s = _serverService.GetServer(model.Alias, true);
        if (s == null) return false;

        s.Id = 0;
        s.Key = Guid.NewGuid();

        s.Alias = model.Name.ToSafeAlias(_shortStringHelper);
        s.Name = model.Name;
        s.Url = model.Url;

        _publishConfig.SaveServer(s);

        return true;
    }

    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpDelete("DeleteServer")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool DeleteServer(Guid key)
        => _publishConfig.DeleteServer(key);

    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpPost("SetServerOrder")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool SetServerOrder(string[] order)
    {
        // Each entry gets its position in the array, starting at 0, as its order: ["b","a"] gives
        // b 0 and a 1.
        for (var i = 0; i < order.Length; i++)
        {
            _publishConfig.SetServerOrder(order[i], i);
        }

        return true;
    }

    /// <summary>
    /// Same linking as the private overload, but for an existing server found by alias; a null
    /// allowed list is treated as empty. The presence check uses the alias as passed, while the new
    /// entry uses the stored alias, and changed servers are saved through SaveServer rather than
    /// Save.
    /// </summary>
    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpGet("AddToAllServers")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool AddToAllServers(string server)
    {
        // Returns false when no server has that alias, before any other server is touched.
        var s = _publishConfig.GetByAlias(server);
        if (s == null) return false;

        var servers = _publishConfig.GetAll()
            .Where(x => !x.Alias.Equals(s.Alias));

        foreach (var sv in servers)
        {
            if (sv.AllowedServers?.Any(x => x.Alias.Equals(server)) != true)
            {
                var list = sv.AllowedServers?.ToList() ?? [];
                list.Add(new uSyncAllowedServer()
                {
                    Alias = s.Alias,
                    Icon = s.Icon,
                    Name = s.Name,
                    Pull = true,
                    Push = true
                });

                sv.AllowedServers = list;
                _publishConfig.SaveServer(sv);
            }
        }

        return true;
    }
}
