using uSync.Publisher.Models;

namespace uSync.Publisher.Publishers;

/// <summary>
///  A publisher (connector) that moves items to and from a server through a processing pipeline.
/// </summary>
public interface ISyncPubisher
{
    /// <summary>
    ///  display name
    /// </summary>
    string Name { get; }

    /// <summary>
    ///  unique alias (servers name their publisher by it)
    /// </summary>
    string Alias { get; }

    /// <summary>
    ///  what the publisher does
    /// </summary>
    string Description { get; }

    /// <summary>
    ///  back office element that configures the publisher for a server
    /// </summary>
    string? ConfigElement { get; }

    /// <summary>
    ///  status of the server with this alias
    /// </summary>
    Task<SyncServerStatus> GetServerStatus(string serverAlias);

    /// <summary>
    ///  status of the server at this url
    /// </summary>
    Task<SyncServerStatus> GetServerStatusByUrl(string serverUrl);
}
