/*
 * Request body holding the full list of publish servers sent to remote servers.
 */
using uSync.Publisher.Configuration;

namespace uSync.Publisher.Controllers.Settings.Models;

public class SyncSettingsRequestModel
{
    public List<SyncPublishServer> Servers { get; set; } = [];
}
