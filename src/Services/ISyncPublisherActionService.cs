using System.Collections.Generic;
using System.Threading.Tasks;

using Umbraco.Cms.Core.Models.Membership;

using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Publisher.Models;

namespace uSync.Publisher.Services;

/// <summary>
///  manages the 'actions' - 
/// </summary>
public interface ISyncPublisherActionService
{
    /// <summary>
    ///  Gets the next available action for a server or specific action.
    /// </summary>
    Task<PublisherAction?> GetAction(string serverAlias, string actionAlias, PublishMode mode, SyncPackOptions options, IEnumerable<SyncItem> items);

    /// <summary>
    ///  performs a step for an action on a server.
    /// </summary>
    Task<PublisherActionResult> PerformAction(PublisherActionRequest request, IUser? user);

    /// <summary>
    ///  clean up anything that is leftover after action sequence.
    /// </summary>
    Task<bool> Clean(System.Guid id, string server, bool force);

    /// <summary>
    /// Gets the next available action for a server or specific action.
    /// </summary>
    /// <param name="serverAlias">Server alias</param>
    /// <param name="publishAlias">Publish alias</param>
    /// <param name="actionAlias">Action alias</param>
    /// <param name="mode">Mode to be executed.</param>
    /// <param name="options">SyncPackOptions</param>
    /// <param name="items">Items to be processed.</param>
    /// <returns>The next available action</returns>
    public Task<PublisherAction?> GetAction(string serverAlias, string publishAlias, string actionAlias, PublishMode mode, SyncPackOptions options, IEnumerable<SyncItem> items)
        => GetAction(serverAlias, actionAlias, mode, options, items);

    /// <summary>
    ///  performs a step for an action on a server.
    /// </summary>
    /// <param name="request">Request object</param>
    /// <param name="publisherAlias">PublisherAlias</param>
    /// <param name="user">User that is performing the request</param>
    /// <returns>Action response.</returns>
    public Task<PublisherActionResult> PerformAction(PublisherActionRequest request, string publisherAlias, IUser? user)
        => PerformAction(request, user);
}
