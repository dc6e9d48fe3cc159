/*
 * Camel-cased view of publisher settings: incoming and outgoing switches, the matching server
 * view, whether an app id exists, this server's url and name, and a list-membership flag.
 */
using Newtonsoft.Json;


namespace uSync.Publisher.Controllers
{
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class uSyncPublishSettingsView
    {
        public bool OutgoingEnabled { get; set; }
        public bool IncomingEnabled { get; set; }

        public SyncPublishServerView? Server { get; set; }
        public bool HasAppId { get; set; }

        public string? ServerUrl { get; set; }
        public string? ServerName { get; set; }

        public bool IsInList { get; set; }
    }
}
