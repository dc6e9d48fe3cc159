/*
 * Serves the back-office publisher settings API. SaveSettings wraps the posted options in a
 * "__default__" server and stores them through the shared publish config service. GetSettings
 * reads those defaults back and matches the current Umbraco URL against the known servers to name
 * this host. SyncSettings serializes the configured server list once and posts it to each
 * requested server over an HMAC-signing client, collecting a success flag per alias.
 */
using System.Text;

using Jumoo.Processing.Core.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Api.Common.Attributes;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Expansions.Core;
using uSync.Publisher.Configuration;
using uSync.Publisher.Security;
using uSync.Publisher.Services;

using static Umbraco.Cms.Core.Constants.Conventions;

namespace uSync.Publisher.Controllers.Settings;

using uSync.Publisher.Controllers.Servers.Models;
using uSync.Publisher.Controllers.Settings.Models;

[ApiExplorerSettings(GroupName = "Settings")]
public class PublisherSettingsController(
    CompleteManager manager,
    IHostingEnvironment hostingEnvironment,
    IOptionsMonitor<Umbraco.Cms.Core.Configuration.Models.GlobalSettings> globalSettings,
    SyncPublishConfigService publishConfig,
    SyncServerService serverService,
    IEntityService entityService,
    ILoggerFactory loggerFactory,
    IUserGroupService userGroupService)
        : uSyncPublisherControllerBase(manager, hostingEnvironment, globalSettings, publishConfig, serverService)
{
    private readonly IUserGroupService _userGroupService = userGroupService;
    private readonly IEntityService _entityService = entityService;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    [HttpPost("SaveSettings")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    public bool SaveSettings(uSyncPublishSettingsView settings)
    {
        // With no settings or no Server block nothing is saved, and the method still returns true.
        if (settings?.Server == null) return true;

        // Alias, URL and name are fixed to the "__default__" marker so the object is stored as
        // default options rather than a real server; null send settings or allowed servers become
        // empty defaults.
        var options = new uSync.Publisher.Configuration.SyncPublishServer()
        {
            Alias = "__default__",
            Url = "__default__",
            Name = "__default__",
            Icon = "icon-server",
            SendSettings = settings.Server.SendSettings?.ToSendSettings() ?? new uSyncSendSettings(),
            AllowedServers = settings.Server.AllowedServers ?? new System.Collections.Generic.List<uSyncAllowedServer>(),
            PublisherSettings = settings.Server.PublisherSettings,
            Publisher = settings.Server.Publisher,
        };

        _publishConfig.SaveDefaultOptions(options);

        return true;
    }

    [HttpGet("GetSettings")]
    [ProducesResponseType<uSyncPublishSettingsView>(StatusCodes.Status200OK)]

    public uSyncPublishSettingsView GetSettings()
    {
        var url = GetUmbracoUrl();

        // get the default options - base this servers settings.
        var options = _publishConfig.GetDefaultOptions();

        // find our server - if its not there, we return the default
        var isInList = true;
        // A URL miss leaves IsInList false and uses a placeholder named "Default", built from the
        // default send settings and allowed servers.
        var thisServer = _serverService.GetServerByAllUrls(url, false);

        if (thisServer == null)
        {
            isInList = false;
            thisServer = new SyncPublishServer
            {
                Alias = "Unknown",
                Name = "Default",
                SendSettings = options.SendSettings,
                AllowedServers = options.AllowedServers,
                Url = "",
                Icon = "icon-server"
            };
        }


        // Server comes from the default options, not from thisServer, which only supplies
        // ServerName; HasAppId is true only when AppId has non-whitespace text.
        var view = new uSyncPublishSettingsView()
        {
            OutgoingEnabled = _publishConfig.Options.OutgoingEnabled,
            IncomingEnabled = _publishConfig.Options.IncomingEnabled,

            Server = new SyncPublishServerView(options),
            HasAppId = !string.IsNullOrWhiteSpace(_publishConfig.Options.AppId),

            ServerUrl = url,
            ServerName = thisServer.Name,
            IsInList = isInList,
        };

        // populate the server names and icons.
        if (view.Server.AllowedServers != null)
        {
            // Each allowed server's name and icon are overwritten with values looked up by its
            // alias.
            foreach (var server in view.Server.AllowedServers)
            {
                (server.Name, server.Icon) = GetServerInfo(server.Alias);
            }
        }

        return view;

    }

    /// <summary>
    /// Returns true without reading or changing any settings.
    /// </summary>
    [HttpGet("ReloadSettings")]
    [ProducesResponseType<bool>(StatusCodes.Status200OK)]
    [Authorize(Policy = "PublisherTreeAccess")]
    public bool ReloadSettings() => true;

    [Authorize(Policy = "PublisherTreeAccess")]
    [HttpGet("GetUserGroups")]
    [ProducesResponseType<IEnumerable<UserGroupListModel>>(StatusCodes.Status200OK)]
    public async Task<IEnumerable<UserGroupListModel>> GetUserGroups()
    {
        // Skipping 0 and taking int.MaxValue fetches every user group in one page; null entries
        // are dropped before mapping.
        var userGroups = await _userGroupService.GetAllAsync(0, int.MaxValue);

        return userGroups.Items.Where(x => x != null)
            .Select(x => new UserGroupListModel
            {
                Key = x.Key,
                Icon = x.Icon,
                Name = x.Name,
                Alias = x.Alias
            }) ?? [];
    }


    /// <summary>
    /// Enumerates every descendant of the node and counts them, so cost grows with subtree size.
    /// </summary>
    [HttpGet("GetDescendantCount")]
    [ProducesResponseType<int>(StatusCodes.Status200OK)]
    public int GetDescendantCount(int id)
    {
        // count all the descendants of the node
        return _entityService.GetDescendants(id).Count();
    }

    [HttpGet("GetButtons")]
    [ProducesResponseType<string[]>(StatusCodes.Status200OK)]
    public string[] GetButtons()
    {
        // just return push button
        return new[] { "push" };
    }

    [HttpPost("SyncSettings")]
    [Authorize(Policy = "PublisherTreeAccess")]
    [ProducesResponseType<ServerSyncResult>(StatusCodes.Status200OK)]
    public async Task<IActionResult> SyncSettings(ServerSyncRequest model)
    {
        // A null or empty list returns Success false with an empty Servers dictionary, and nothing
        // is sent.
        if (model.Servers == null || model.Servers.Length == 0)
            return Ok(new ServerSyncResult
            {
                Success = false,
            });

        var results = new Dictionary<string, bool>();

        // everything else comes from the server itself we can't push our settings

        var settingMessage = new SyncSettingsRequestModel
        {
            Servers = _publishConfig.GetServers(true).ToList()
        };

        // Serialized once and reused as the body for every target server.
        var json = settingMessage.SerializeJsonString(true);

        // Distinct uses the default case-sensitive comparer; an alias the server service cannot
        // find is recorded as false without a request.
        foreach (var serverAlias in model.Servers.Distinct())
        {
            var server = _serverService.GetServer(serverAlias, false);
            if (server == null)
            {
                results[serverAlias] = false;
                continue;
            }

            // push to this server.
            using var client = GetHMACClient();

            // A new HMAC client is created per server and disposed at the end of each pass; any
            // exception marks that server false and the loop continues.
            try
            {
                var url = $"{server.Url}/uSyncReceive/uSyncPublishSetupApi/SyncSettings";

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);
                var message = await response.Content.ReadAsStringAsync();

                // Success depends only on the reply body: "true" in any letter case gives true,
                // anything else, including an error page, gives false.
                _ = bool.TryParse(message, out var success);

                results[serverAlias] = success;
            }
            catch
            {
                results[serverAlias] = false;
            }
        }

        // Success is true only when every value is true, e.g. {a: true, b: false} gives false.
        return Ok(new ServerSyncResult
        {
            Servers = results,
            Success = results.All(x => x.Value)
        });
    }

    /// <summary>
    /// Each call builds a fresh HMACHandler from the publish config, server service and a logger,
    /// and wraps it in a new HttpClient that the caller disposes.
    /// </summary>
    private HttpClient GetHMACClient()
    {
        var handler = new HMACHandler(_publishConfig, _serverService, _loggerFactory.CreateLogger<HMACHandler>());
        return HttpClientFactory.Create(handler);
    }
}
