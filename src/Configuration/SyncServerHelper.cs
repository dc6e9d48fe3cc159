/*
 * Reads server definitions from a JSON file under the content root and saves each one whose alias
 * is not already configured. Existing servers are never changed. A missing file, or a read or
 * parse error, yields no servers, and the error is logged as a warning. The seed method checks the
 * seed URL option but only logs it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Extensions;
using Umbraco.Extensions;

using uSync.Core;
using uSync.Core.Extensions;
using uSync.Publisher.Controllers.Servers.Models;

namespace uSync.Publisher.Configuration
{
    /// <summary>
    ///  Some helper methods for dealing with server saves.
    /// </summary>
    public class SyncServerHelper
    {
        private readonly IHostEnvironment _hostEnvironment;
        private readonly SyncPublishConfigService _configService;
        private readonly ILogger<SyncServerHelper> _logger;

        public SyncServerHelper(IHostEnvironment hostingEnvironment, SyncPublishConfigService configService, ILogger<SyncServerHelper> logger)
        {
            _hostEnvironment = hostingEnvironment;
            _configService = configService;
            _logger = logger;
        }

        public void AddServersFromDisk(string filename)
        {
            var servers = GetServersFromDisk(filename);
            // An empty or unreadable file ends here before any database query.
            if (!servers.Any()) return;

            // GetServers leaves out the __default__ server, so a file entry with that alias passes
            // the check below and SaveServer updates the stored default row by alias.
            var existingServers = _configService.GetServers();

            foreach (var server in servers)
            {
                // Aliases are compared without case, so a file entry "Staging" is skipped when
                // "staging" exists.
                if (existingServers.Any(x => x.Alias.InvariantEquals(server.Alias)) is false)
                {
                    _configService.SaveServer(server);
                }
            }
        }

        private IEnumerable<SyncPublishServer> GetServersFromDisk(string filename)
        {
            try
            {
                var filepath = _hostEnvironment.MapPathContentRoot(filename);

                if (File.Exists(filepath))
                {
                    var json = File.ReadAllText(filepath);
                    // The conversion in Select is lazy and runs only when the caller enumerates
                    // the result.
                    return json.DeserializeJson<IEnumerable<SyncPublishServerView>>()?.Select(x => GetFromServerView(x)) ?? [];
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read {filename} {error}", filename, ex.Message);
            }

            return [];

        }

        /// <summary>
        /// The view's Enabled flag becomes PushEnabled, and missing send settings become a fresh
        /// default object. Id and Key are left unset for SaveServer to fill.
        /// </summary>
        private static SyncPublishServer GetFromServerView(SyncPublishServerView model)
        {
            return new SyncPublishServer
            {
                PushEnabled = model.Enabled,
                Alias = model.Alias,
                Name = model.Name,
                Icon = model.Icon,
                Description = model.Description,
                SendSettings = model.SendSettings?.ToSendSettings() ?? new uSyncSendSettings(),
                Url = model.Url,
                PullEnabled = model.PullEnabled,
                SortOrder = model.SortOrder,

                PublisherSettings = model.PublisherSettings,
                Publisher = model.Publisher,

                AllowedServers = model.AllowedServers ?? [],
            };
        }

        public void SeedServersFromMaster()
        {
            var sourceUrl = _configService.Options.SeedServerUrl;
            // A null, empty or whitespace seed URL turns seeding off.
            if (string.IsNullOrWhiteSpace(sourceUrl)) return;

            try
            {
                _logger.LogInformation("using {server} to seed publisher server settings", sourceUrl);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to seed server settings on startup");
            }
        }
    }
}
