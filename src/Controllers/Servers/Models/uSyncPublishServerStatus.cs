/*
 * Result of the server checks: the status is serialised as its enum name, and Enabled tells the
 * client whether the server counts as ready.
 */
using System.Text.Json.Serialization;

using uSync.Publisher.Models;

namespace uSync.Publisher.Controllers.Servers.Models;

public class uSyncPublishServerStatus
{
    public bool Enabled { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SyncServerStatus Status { get; set; }

    public string Message { get; set; }
}
