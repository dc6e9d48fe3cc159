/*
 * Settings screen payload: outgoing and incoming flags, the default server options, whether an
 * AppId is set, and this host's URL, name and list membership.
 */
using Umbraco.Cms.Core;

using uSync.Publisher.Configuration;

namespace uSync.Publisher.Controllers.Settings.Models;

using uSync.Publisher.Controllers.Servers.Models;

public class uSyncPublishSettingsView
{
    public bool OutgoingEnabled { get; set; }
    public bool IncomingEnabled { get; set; }

    public SyncPublishServerView Server { get; set; }

    public bool HasAppId { get; set; }

    public required string ServerUrl { get; set; }
    public required string ServerName { get; set; }

    /// <summary>
    ///  is the current host in the server list?
    /// </summary>
    public bool IsInList{ get; set; }
}
