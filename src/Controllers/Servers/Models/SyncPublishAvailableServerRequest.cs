/*
 * Carries the mode, optional item Udi, entity type and enabled-only flag that GetAvailableServers
 * filters servers by.
 */
using uSync.Publisher.Models;

namespace uSync.Publisher.Controllers.Servers.Models;

public class SyncPublishAvailableServerRequest
{
    public PublishMode Mode { get; set; }
    public string? Udi { get; set; }
    public string? EntityType { get; set; }
    public bool EnabledOnly { get; set; }
}
