/*
 * Carries the server aliases to push settings to, and the per-alias outcome of that push.
 */
namespace uSync.Publisher.Controllers.Settings.Models;

public class ServerSyncRequest
{
    public string[] Servers { get; set; } = [];
}

public class ServerSyncResult
{
    public bool Success { get; set; }
    public Dictionary<string, bool> Servers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
