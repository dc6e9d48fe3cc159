/*
 * Names the server to copy by alias, with the copy's new name and URL.
 */
namespace uSync.Publisher.Controllers.Servers.Models;

public class SyncPublishServerCopyView
{
    public required string Alias { get; set; }
    public required string Name { get; set; }

    public required string Url { get; set; }
}
