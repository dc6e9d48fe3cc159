/*
 * Serves the back-office JSON API that configures publishing servers and lets editors browse and
 * compare content and media against a remote server. Settings and server endpoints read records
 * from the publish config and server services, turn SyncPublishServer records into view models,
 * and fill in allowed-server names and icons through GetServerInfo. Status, browsing and change
 * endpoints look up a publisher for a server alias through the publisher factory and delegate to
 * it, returning empty results when no browsing publisher is found. Key endpoints generate an app
 * id and key and write them to configuration. SyncSettings posts the server list to remote servers
 * through an HMAC handler client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Routing;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Website.Controllers;
using Umbraco.Extensions;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Configuration;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Publishers;
using uSync.Publisher.Security;
using uSync.Publisher.Services;

namespace uSync.Publisher.Controllers
{

    /// <summary>
    /// Back-office authorization comes from UmbracoAuthorizedJsonController. Endpoints that change
    /// server configuration also require the PublisherTreeAccess policy, and browsing endpoints
    /// require the content or media section policies.
    /// </summary>
    [PluginController("uSync")]
    public class uSyncPublishApiController : UmbracoAuthorizedJsonController
    {
        private readonly GlobalSettings _globalSettings;
        private readonly IWebHostEnvironment _webHostEnvironment;
        /// <summary>
        /// Umbraco's hosting environment supplies the main application URL and back-office path.
        /// The ASP.NET Core web host environment above is used only to find files under the web
        /// root.
        /// </summary>
        private readonly Umbraco.Cms.Core.Hosting.IHostingEnvironment _hostingEnvironment;

        /// <summary>
        /// Holds server records, this site's default options and the Options flags (incoming,
        /// outgoing, AppId) read by several endpoints.
        /// </summary>
        private readonly SyncPublishConfigService _publishConfig;
        /// <summary>
        /// Resolves the publisher for a server alias, or the default publisher.
        /// </summary>
        private readonly SyncPublisherFactory _publisherFactory;
        private readonly SyncServerService _serverService;
        private readonly SyncItemBrowserService _browserService;

        private readonly IEntityService _entityService;
        private readonly IUserService _userService;
        private readonly IUserGroupService _userGroupService;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;

        private readonly ILoggerFactory _loggerFactory;
        private readonly IShortStringHelper _shortStringHelper;
        private readonly uSyncConfigurationManipulator _configurationManipulator;

        public uSyncPublishApiController(
            ILoggerFactory loggerFactory,
            IEntityService entityService, IUserService userService,
            IBackOfficeSecurityAccessor backOfficeSecurityAccessor,
            IOptions<GlobalSettings> options,
            Umbraco.Cms.Core.Hosting.IHostingEnvironment hostingEnvironment,
            IWebHostEnvironment webHostEnvironment,
            SyncPublishConfigService syncPublishConfigService,
            SyncPublisherFactory publisherFactory,
            SyncServerService serverService,
            SyncItemBrowserService browserService,
            IShortStringHelper shortStringHelper,
            uSyncConfigurationManipulator configurationManipulator,
            IUserGroupService userGroupService)
        {
            _loggerFactory = loggerFactory;
            _entityService = entityService;
            _userGroupService = userGroupService;
            _userService = userService;
            // Global settings are read from the options once, when the controller is constructed.
            _globalSettings = options.Value;
            _webHostEnvironment = webHostEnvironment;
            _hostingEnvironment = hostingEnvironment;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
            _publishConfig = syncPublishConfigService;
            _publisherFactory = publisherFactory;
            _serverService = serverService;
            _browserService = browserService;
            _shortStringHelper = shortStringHelper;
            _configurationManipulator = configurationManipulator;
        }

        /// <summary>
        /// Returns a fixed API version string, separate from the assembly version returned by
        /// GetVersion.
        /// </summary>
        [HttpGet]
        public string GetApi() => "1.0";

        /// <summary>
        /// Reads the version of the assembly that contains this controller.
        /// </summary>
        [HttpGet]
        public string GetVersion()
            => typeof(uSyncPublishApiController).Assembly.GetName().Version.ToString();

        #region Settings

        /// <summary>
        ///  save the setting data
        /// </summary>
        /// <remarks>
        ///  Saving the publish settings only saves the settings for this server, so if you have a server sending content to this server
        ///  then saving settings effectively adds this server to the list of servers this can pull from.
        ///
        ///  as we have no concept of a 'default' server - it too is just a server in the list. A consumer can change this to a different
        ///  server in the list.
        /// </remarks>
        /// <param name="settings"></param>
        /// <returns></returns>
        [HttpPost]
        public bool SaveSettings(uSyncPublishSettingsView settings)
        {
            // A missing body or missing server section saves nothing and still reports success.
            if (settings?.Server == null) return true;
            // Only the send settings, allowed servers, publisher settings and publisher alias are
            // copied. Other fields of the posted server, such as its name or URL, are not stored
            // in the default options.
            var defaultServer = new SyncPublishServer()
            {
                SendSettings = settings.Server.SendSettings,
                AllowedServers = settings.Server.AllowedServers,
                PublisherSettings = settings.Server.PublisherSettings,
                Publisher = settings.Server.Publisher
            };
            _publishConfig.SaveDefaultOptions(defaultServer);
            return true;
        }


        [HttpGet]
        public uSyncPublishSettingsView GetSettings()
        {
            var umbracoUrl = GetUmbracoUrl();

            // Default options hold this site's own server settings, the same ones SaveSettings
            // writes.
            var server = _publishConfig.GetDefaultOptions();

            // When this site's URL matches no configured server, a placeholder named Default is
            // built from the default options. The view still gets a server name, and IsInList
            // reports false.
            var inList = true;
            var thisServer = _serverService.GetServerByAllUrls(umbracoUrl, false);
            if (thisServer == null)
            {
                inList = false;
                thisServer = new SyncPublishServer()
                {
                    Alias = "Unknown",
                    Name = "Default",
                    SendSettings = server.SendSettings,
                    AllowedServers = server.AllowedServers
                };
            }


            // The incoming and outgoing flags come from the global options, and the server section
            // comes from the default options rather than from the matched server. HasAppId exposes
            // only whether an AppId is set, never its value.
            var view = new uSyncPublishSettingsView()
            {
                OutgoingEnabled = _publishConfig.Options.OutgoingEnabled,
                IncomingEnabled = _publishConfig.Options.IncomingEnabled,

                Server = new SyncPublishServerView(server),

                HasAppId = !string.IsNullOrWhiteSpace(_publishConfig.Options.AppId),
                ServerUrl = umbracoUrl,
                ServerName = thisServer.Name,
                IsInList = inList
            };


            // Allowed servers are stored by alias, so their names and icons are looked up on every
            // request. An alias with no matching server shows the alias itself and a generic icon.
            if (view.Server.AllowedServers != null)
            {
                foreach (var allowedServer in view.Server.AllowedServers)
                {
                    (allowedServer.Name, allowedServer.Icon) = GetServerInfo(allowedServer.Alias);
                }
            }

            // The publisher's ConfigElement is passed to the view as PublisherConfig. The
            // publisher settings go to CheckPublisherSettings only when that element is non-blank
            // and the publisher implements ISyncPublisher.
            var publisher = _publisherFactory.GetPublisherByServer(server.Alias);
            view.Server.PublisherConfig = publisher.ConfigElement;

            if (!string.IsNullOrWhiteSpace(publisher.ConfigElement))
            {
                (publisher as ISyncPublisher)?.CheckPublisherSettings(view.Server.PublisherSettings);
            }

            return view;
        }

        /// <summary>
        /// The trailing slash is trimmed from the main URL before the back-office path is appended,
        /// so the two parts do not join with a double slash.
        /// </summary>
        private string GetUmbracoUrl()
            => _hostingEnvironment.ApplicationMainUrl.AbsoluteUri.TrimEnd('/') + _hostingEnvironment.GetBackOfficePath();

        /// <summary>
        /// Checks any URL with the default publisher, whether or not it belongs to a configured
        /// server. Enabled is always true here, unlike in CheckServer. A missing default publisher
        /// leaves the status as UnknownServer and fills in the message.
        /// </summary>
        [HttpGet]
        public async Task<uSyncPublishServerStatus> CheckServerUrl(string url)
        {
            var status = SyncServerStatus.UnknownServer;
            var message = string.Empty;

            var publisher = _publisherFactory.GetDefault();

            if (publisher != null)
            {
                status = await publisher.GetServerStatusByUrl(url);
            }
            else
            {
                message = "Unable to find a default publisher";
            }

            return new uSyncPublishServerStatus()
            {
                Status = status,
                Enabled = true,
                Message = message
            };
        }

        /// <summary>
        /// Checks a configured server by alias. An unknown alias gives UnknownServer, a server
        /// without a publisher gives NoPublisher, and otherwise the publisher reports the status.
        /// </summary>
        [HttpGet]
        public async Task<uSyncPublishServerStatus> CheckServer(string server)
        {
            var message = "";
            SyncServerStatus status;

            if (_serverService.GetServer(server, true) == null)
            {
                status = SyncServerStatus.UnknownServer;
                message = "Server $" + server + " cannot be found in the configuration";
            }
            else
            {
                var publisher = _publisherFactory.GetPublisherByServer(server);
                if (publisher != null)
                {
                    status = await publisher.GetServerStatus(server);
                }
                else
                {
                    status = SyncServerStatus.NoPublisher;
                    message = "Cannot find publisher for " + server;
                }
            }


            // Enabled relies on the order of the SyncServerStatus values: any status at or above
            // Ready counts as usable. Adding or reordering values changes which servers are
            // enabled.
            return new uSyncPublishServerStatus()
            {
                Enabled = status >= SyncServerStatus.Ready,
                Status = status,
                Message = message
            };
        }

        [HttpGet]
        public IEnumerable<SyncPublishServerView> GetServers(
            [FromQuery] string action = "push",
            bool enabledOnly = true)
        {

            var umbracoUrl = GetUmbracoUrl();
            // The action is lower-cased before it is checked. Text containing "push" maps to
            // Sending, otherwise text containing "pull" maps to Receiving, and anything else falls
            // back to Sending. For example "Pull" gives Receiving and "sync" gives Sending.
            var publishMode = action.ToLower().Contains("push") ? PublishMode.Sending
                : action.ToLower().Contains("pull") ? PublishMode.Receiving:PublishMode.Sending;

            // This site's matching record, which may be null, is passed to GetAllowedServers
            // together with the mode.
            var server = _serverService.GetServerByAllUrls(umbracoUrl, false);

            // With enabledOnly false every allowed server is returned. Otherwise only servers
            // whose send-setting groups share an alias with the current user's groups are
            // returned.
            return _serverService.GetAllowedServers(publishMode, server)
                .Where(x => !enabledOnly || UserInValidGroup(x))
                .Select(x => new SyncPublishServerView(x));
        }

        [HttpGet]
        public IEnumerable<SyncPublishServerView> GetAllServers(bool enabledOnly = true)
        {
            return _serverService.GetServers(PublishMode.Any)
                .Where(x => !enabledOnly || UserInValidGroup(x))
                .Select(x => new SyncPublishServerView(x));
        }

        /// <summary>
        /// Returns true when any of the current back-office user's group aliases appears in the
        /// server's send-settings Groups. A server with no Groups list returns false, so it is
        /// filtered out whenever enabledOnly is set.
        /// </summary>
        private bool UserInValidGroup(SyncPublishServer server)
        {
            if (server.SendSettings.Groups != null)
            {
                var userGroups = _backOfficeSecurityAccessor.BackOfficeSecurity.CurrentUser.Groups.Select(x => x.Alias);
                return server.SendSettings.Groups.ContainsAny(userGroups);
            }
            return false;
        }

        [HttpGet]
        public SyncPublishServerView GetServerByUrl(string url)
            => GetServerView(_serverService.GetServerByUrl(url, false));

        [HttpGet]
        public SyncPublishServerView GetServer(string alias)
            => GetServerView(_serverService.GetServer(alias, false));

        /// <summary>
        /// Builds the editing view for one server and returns null when the lookup found nothing.
        /// </summary>
        private SyncPublishServerView GetServerView(SyncPublishServer server)
        {
            if (server != null)
            {
                // Resolves display names and icons for the allowed servers returned by the config
                // service, as GetSettings does.
                var allowedServers = _publishConfig.GetAllowedServers(PublishMode.Any, server);
                if (allowedServers != null)
                {
                    foreach (var allowedServer in allowedServers)
                    {
                        (allowedServer.Name, allowedServer.Icon) = GetServerInfo(allowedServer.Alias);
                    }
                }

                var view = new SyncPublishServerView(server);

                // The same rule as in GetSettings applies: the publisher settings are checked only
                // when the publisher declares a config element.
                var publisher = _publisherFactory.GetPublisherByServer(server.Alias);
                view.PublisherConfig = publisher.ConfigElement;

                if (!string.IsNullOrWhiteSpace(publisher.ConfigElement))
                {
                    (publisher as ISyncPublisher)?.CheckPublisherSettings(view.PublisherSettings);
                }

                return view;
            }

            return null;
        }

        /// <summary>
        /// Lists every registered publisher with only its name, alias and description.
        /// </summary>
        [HttpGet]
        public IEnumerable<uSyncPublisherView> GetPublishers()
            => _publisherFactory.GetPublishers().Select(x => new uSyncPublisherView()
            {
                Name = x.Name,
                Alias = x.Alias,
                Description = x.Description
            });

        /// <summary>
        /// Looks up a server by alias for display. With no match, the alias becomes the name and a
        /// generic icon is used, so alias "staging" gives ("staging", "icon icon-server").
        /// </summary>
        private (string Name, string Icon) GetServerInfo(string alias)
        {
            var server = _serverService.GetServer(alias, true);
            if (server != null) return (server.Name, server.Icon);
            return (alias, "icon icon-server");
        }
        #endregion

        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpGet]
        public bool ReloadSettings()
        {
            return true;
        }



        /// <summary>
        /// Creates or updates a server from the posted view. An Id of "-1" marks a new server. Any
        /// other Id is looked up, and if nothing is found a new record is created as well.
        /// </summary>
        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpPost]
        public bool SaveServer(SyncPublishServerView model)
        {
            SyncPublishServer server = null;
            if (model.Id != "-1")
            {
                // get the server for this - be carefull as the updates don't include the settings
                server = _serverService.GetServer(model.Id, false);
            }


            // This list is filled only for new servers. Existing servers keep it empty, and it
            // matters only when the model sends no allowed servers.
            var allowedServers = new List<uSyncAllowedServer>();

            if (server == null)
            {
                // A new server goes to the end of the order: with three servers configured it gets
                // SortOrder 4.
                server = new SyncPublishServer
                {
                    Alias = model.Alias,
                    SortOrder = _serverService.GetServers(PublishMode.Any).Count() + 1,
                };

                // A new server may push to and pull from every other configured server by default.
                // It is excluded from its own list by alias.
                allowedServers = _publishConfig.GetAll()
                    .Where(x => x.Alias != server.Alias)
                    .Select(x => new uSyncAllowedServer()
                    {
                        Alias = x.Alias,
                        Icon = x.Icon,
                        Name = x.Name,
                        Pull = true,
                        Push = true
                    }).ToList();
            }
            else
            {
                // An existing server takes its sort order from the posted model.
                server.SortOrder = model.SortOrder;
            }

            server.PushEnabled = model.Enabled;
            server.Alias = model.Alias;
            server.Name = model.Name;
            // A blank or missing icon falls back to a default icon class.
            server.Icon = !string.IsNullOrWhiteSpace(model.Icon)
                ? model.Icon
                : "icon-infinity color-blue";
            server.Description = model.Description;
            server.SendSettings = model.SendSettings;
            server.Url = model.Url;
            server.PullEnabled = model.PullEnabled;
            server.PublisherSettings = model.PublisherSettings;
            // A posted AllowedServers list always wins. With none posted, a new server gets the
            // generated list and an existing server gets an empty one.
            server.AllowedServers = model.AllowedServers ?? allowedServers;
            server.BaseUrl = model.BaseUrl;

            // find and set the publisher
            var publisher = _publisherFactory.GetPublishers().FirstOrDefault(x => x.Alias.InvariantEquals(model.Publisher));
            // The publisher alias is matched case-insensitively and stored in the registered
            // publisher's own casing. An unknown alias leaves the Publisher property as it was.
            if (publisher != null) server.Publisher = publisher.Alias;

            _publishConfig.SaveServer(server);

            return true;
        }

        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpPost]
        public bool CopyServer(SyncPublishServerCopyView model)
        {
            // The source server is looked up by alias, and a missing source returns false without
            // saving anything.
            var server = _serverService.GetServer(model.Alias, true);
            if (server == null) return false;

            // The Id is set to 0 and a new Key is generated before saving. The alias is derived
            // from the new name with the short-string helper, and the name and URL are taken from
            // the model.
            server.Id = 0;
            server.Key = Guid.NewGuid();
            server.Alias = model.Name.ToSafeAlias(_shortStringHelper);
            server.Name = model.Name;
            server.Url = model.Url;

            _publishConfig.SaveServer(server);

            return true;
        }


        /// <summary>
        /// The alias is resolved to the server's Key, and the delete result from the config service
        /// is returned directly.
        /// </summary>
        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpDelete]
        public bool DeleteServer(string server)
            => _publishConfig.DeleteServer(_publishConfig.GetByAlias(server)?.Key ?? Guid.Empty);


        /// <summary>
        /// Each alias's position in the posted array becomes its sort order, counting from zero:
        /// ["live", "stage"] sets live to 0 and stage to 1. An empty array changes nothing and
        /// still returns true.
        /// </summary>
        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpPost]
        public bool SetServerOrder(string[] order)
        {
            for (int i = 0; i < order.Length; i++)
            {
                _publishConfig.SetServerOrder(order[i], i);
            }

            return true;
        }


        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpGet]
        public bool AddToAllServers(string server)
        {
            // An unknown alias returns false before any server is touched.
            var s = _publishConfig.GetByAlias(server);
            if (s == null) return false;

            // each server.
            var servers = _publishConfig.GetAll()
                .Where(x => !x.Alias.Equals(s.Alias));

            // Adds the named server, with push and pull on, to the allowed list of every other
            // server. Only servers that do not already list it are changed and saved, so repeated
            // calls add no duplicates.
            foreach (var findServer in servers)
            {
                // The comparison here is ordinal and case-sensitive, against the alias exactly as
                // requested.
                if (!findServer.AllowedServers.Any(x => x.Alias.Equals(server)))
                {
                    // The current allowed servers are copied to a list, the new entry is added,
                    // and the list is assigned back before the server is saved.
                    var allowed = findServer.AllowedServers.ToList();
                    allowed.Add(new uSyncAllowedServer()
                    {
                        Alias = s.Alias,
                        Icon = s.Icon,
                        Name = s.Name,
                        Pull = true,
                        Push = true
                    });

                    findServer.AllowedServers = allowed;
                    _publishConfig.SaveServer(findServer);
                }
            }

            return true;
        }

        #region Publishing / Remote Methods 

        /// <summary>
        /// Counts every descendant at any depth through the entity service. For a page with two
        /// children that each have one child, this returns 4.
        /// </summary>
        [HttpGet]
        public int DecendentCount(int id)
            => _entityService.GetDescendants(id).Count();

        /// <summary>
        /// Only the push action is offered to the client.
        /// </summary>
        [HttpGet]
        public string[] GetButtons()
            => new string[] { "push" };

        /// <summary>
        /// Fetches all user groups in one page (skip 0, take int.MaxValue) and waits synchronously
        /// for the async call. Only the icon, name and alias of each group are returned.
        /// </summary>
        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpGet]
        public IEnumerable<UserGroupListModel> GetUserGroups()
            => _userGroupService.GetAllAsync(0, int.MaxValue).Result.Items.Select(x => new UserGroupListModel()
            {
                Icon = x.Icon,
                Name = x.Name,
                Alias = x.Alias
            });

        #endregion

        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpGet]
        public JArray GetTemplates()
        {
            // Reads a JSON array from the plugin's templates file. A missing file yields "[]", and
            // content that fails to parse is caught and becomes an empty array.
            var contents = LoadLocal("backoffice/uSyncPublisher/templates.txt");

            try
            {
                return JsonConvert.DeserializeObject<JArray>(contents);
            }
            catch
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Resolves the file under /App_Plugins/uSyncPublisher/ in the web root and returns its
        /// text. "backoffice/uSyncPublisher/templates.txt" maps to
        /// "/App_Plugins/uSyncPublisher/backoffice/uSyncPublisher/templates.txt". When no file
        /// exists at the physical path, "[]" is returned.
        /// </summary>
        private string LoadLocal(string filename)
        {
            var file = _webHostEnvironment.WebRootFileProvider.GetFileInfo(WebPath.Combine("/App_Plugins/uSyncPublisher/", filename));
            if (file != null && System.IO.File.Exists(file.PhysicalPath))
            {
                return System.IO.File.ReadAllText(file.PhysicalPath);
            }
            return "[]";
        }

        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpGet]
        public AppKeySetupResult CreateKeys()
        {
            // Generates a new app id and key pair without saving it. The Json field wraps the pair
            // in a uSync:Publisher:Settings fragment that also turns incoming publishing on.
            // SaveKeys is the separate call that writes these values to configuration.
            var (appId, appKey) = PublishAuthGen.GenerateAppKeyPair();
            return new AppKeySetupResult()
            {
                AppId = appId,
                AppKey = appKey,
                Json = $"\"uSync\": {{\n   \"Publisher\": {{\n       \"Settings\": {{\n           \"IncomingEnabled\": true, \n           \"AppId\": \"{appId}\", \n           \"AppKey\": \"{appKey}\" \n       }}\n   }}\n}}"
            };
        }


        /// <summary>
        /// Serialized with camelCase names (appId, appKey, json) for the back-office client.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class AppKeySetupResult
        {
            public string AppId { get; set; }
            public string AppKey { get; set; }
            public string Json { get; set; }
        }


        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpPost]
        public bool SaveKeys(AppKeyView request)
        {
            // Both values must be non-blank; otherwise nothing is written and false is returned.
            if (string.IsNullOrWhiteSpace(request?.AppKey)) return false;
            if (string.IsNullOrWhiteSpace(request?.AppId)) return false;

            // Incoming publishing is switched on together with the keys, under the same settings
            // path used by the fragment from CreateKeys.
            _configurationManipulator.SaveConfigValue("uSync:Publisher:Settings:IncomingEnabled", true);
            _configurationManipulator.SaveConfigValue("uSync:Publisher:Settings:AppId", request.AppId);
            _configurationManipulator.SaveConfigValue("uSync:Publisher:Settings:AppKey", request.AppKey);

            return true;
        }

        /// <summary>
        /// Bound with the same camelCase names as AppKeySetupResult.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class AppKeyView
        {
            public string AppId { get; set; }
            public string AppKey { get; set; }
        }


        [Authorize(Policy = "PublisherTreeAccess")]
        [HttpPost]
        public async Task<ServerSyncResult> SyncSettings(ServerSyncRequest model)
        {
            // A missing or empty list of servers fails at once, without a Servers dictionary.
            if (model.Servers == null || model.Servers.Length == 0)
                return new ServerSyncResult { Success = false };

            var results = new Dictionary<string, bool>();
            // The payload is built once from the config service and the same payload is posted to
            // every target.
            var settingsView = new SyncSettingsRequestModel()
            {
                Servers = _publishConfig.GetServers(true).ToList()
            };

            // Distinct stops an alias listed twice from being posted twice. An alias with no
            // configured server is recorded as false and skipped.
            foreach (var serverAlias in model.Servers.Distinct())
            {
                var sendServer = _serverService.GetServer(serverAlias, false);
                if (sendServer == null)
                {
                    results[serverAlias] = false;
                    continue;
                }

                // A new client is created and disposed for each target. Success for a target is
                // taken only from the HTTP status code.
                using (var client = GetHmacClient())
                {
                    // The settings endpoint path is appended directly to the target server's
                    // configured Url.
                    var url = $"{sendServer.Url}/uSyncReceive/uSyncPublishSetupApi/SyncSettings";

                    var response = await client.PostAsJsonAsync(url, settingsView);
                    var content = await response.Content.ReadAsStringAsync();
                    results[serverAlias] = response.IsSuccessStatusCode;
                }
            }

            // Overall success needs every alias to succeed; one failure or unknown alias makes it
            // false.
            return new ServerSyncResult
            {
                Servers = results,
                Success = results.All(x => x.Value)
            };
        }

        /// <summary>
        /// Places an HMACHandler, built from the publish config and server service, in a new
        /// HttpClient created by HttpClientFactory.Create. Every request from that client passes
        /// through the handler.
        /// </summary>
        private HttpClient GetHmacClient()
        {
            var handler = new HMACHandler(_publishConfig, _serverService,
                _loggerFactory.CreateLogger<HMACHandler>());
            return HttpClientFactory.Create(handler);
        }


        [Authorize(Policy = "SectionAccessMedia")]
        public async Task<uSyncItemFolder> GetMediaFolders(Guid id, string server, int page = 1)
        {
            // Browsing works only when the server's publisher implements IBrowsingPublisher;
            // otherwise an empty folder is returned instead of an error.
            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                return await browsingPublisher.GetMediaFolders(id, server, page);

            return new uSyncItemFolder();
        }

        [Authorize(Policy = "SectionAccessContent")]
        [HttpGet]
        public async Task<uSyncItemFolder> GetContentFolders(Guid id, string server, int page = 1)
        {
            // Mirrors GetMediaFolders for content, paging through the remote tree under the given
            // parent id.
            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                return await browsingPublisher.GetContentFolders(id, server, page);

            return new uSyncItemFolder();
        }

        [Authorize(Policy = "SectionAccessContent")]
        [HttpGet]
        public uSyncItemFolder GetLocalContentFolders(Guid id, int page = 1)
        {
            // Reads the local content tree through the item browser service, with no remote server
            // involved.
            return _browserService.GetContentFolders(id, page);
        }

        [Authorize(Policy = "SectionAccessMedia")]
        [HttpGet]
        public uSyncItemFolder GetLocalMediaFolders(Guid id, int page = 1)
        {
            // The local media lookup passes an empty server argument to the browser service.
            return _browserService.GetMediaFolders(id, string.Empty, page);
        }


        [Authorize(Policy = "SectionAccessContent")]
        [HttpPost]
        public async Task<IEnumerable<SyncBrowserItemChange>> CalculateContentChanges([FromQuery] string server, IEnumerable<Udi> udis)
        {
            // The server comes from the query string and the UDIs from the body. The browsing
            // publisher returns a status for each posted document, and a server without one yields
            // an empty list.
            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                return await browsingPublisher.GetStatuses("document", udis , server);

            return Enumerable.Empty<SyncBrowserItemChange>();
        }


        [Authorize(Policy = "SectionAccessMedia")]
        [HttpPost]
        public async Task<IEnumerable<SyncBrowserItemChange>> CalculateMediaChanges([FromQuery] string server, IEnumerable<Udi> udis)
        {
            // Same as CalculateContentChanges, but asks for media statuses.
            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                return await browsingPublisher.GetStatuses("media", udis, server);

            return Enumerable.Empty<SyncBrowserItemChange>();
        }

        [Authorize(Policy = "SectionAccessContent")]
        [HttpGet]
        public async Task<SplitEntityView> GetContentEntity(Guid id, string server)
        {
            // Pairs the remote and local versions of one item for comparison. Remote stays unset
            // when there is no browsing publisher, while Local is looked up in every case.
            var view = new SplitEntityView();

            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                view.Remote = await browsingPublisher.GetContentEntity(id, server);

            view.Local = _browserService.GetContentEntity(id);
            return view;
        }

        [Authorize(Policy = "SectionAccessContent")]
        [HttpGet]
        public async Task<SplitEntityView> GetMediaEntity(Guid id, string server)
        {
            // Same pairing as GetContentEntity for media. The local lookup passes an empty server
            // argument.
            var view = new SplitEntityView();

            var publisher = _publisherFactory.GetPublisherByServer(server);
            if (publisher != null && publisher is IBrowsingPublisher browsingPublisher)
                view.Remote = await browsingPublisher.GetMediaEntity(id, server);

            view.Local = _browserService.GetMediaEntity(id, string.Empty);

            return view;
        }


        [HttpGet]
        public bool HasContent()
        {
            // Looks only at items directly under the root, parent id -1, and returns true if there
            // is at least one document.
            return _entityService.GetChildren(-1, UmbracoObjectTypes.Document).Any();
        }


        [HttpGet]
        public bool HasMedia()
        {
            // Same check as HasContent, for root-level media items.
            return _entityService.GetChildren(-1, UmbracoObjectTypes.Media).Any();
        }


        [HttpGet]
        public bool HasContentOrMedia(bool checkEnabled = false)
        {
            // With checkEnabled set and incoming publishing turned off, this returns true without
            // looking at the trees. Otherwise it returns true when either the content root or the
            // media root has items.
            if (checkEnabled && !_publishConfig.Options.IncomingEnabled) return true;
            return HasContent() || HasMedia();
        }

    }
}
