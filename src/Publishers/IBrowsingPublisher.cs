/*
 * Declares browsing calls against a remote target: paged folder listings, entity details and item
 * statuses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using uSync.Publisher.Models;

using Umbraco.Cms.Core;

namespace uSync.Publisher.Publishers;
public interface IBrowsingPublisher
{
    Task<uSyncItemFolder> GetMediaFolders(Guid id, string target, int page);
    Task<uSyncItemFolder> GetContentFolders(Guid id, string target, int page);

    /// <summary>
    /// These two entity lookups default to an empty uSyncEntityView, so implementers only have to
    /// supply the folder and status calls.
    /// </summary>
    Task<uSyncEntityView> GetContentEntity(Guid id, string target) => Task.FromResult(new uSyncEntityView());

    Task<uSyncEntityView> GetMediaEntity(Guid id, string target) => Task.FromResult(new uSyncEntityView());

    Task<IEnumerable<SyncBrowserItemChange>> GetStatuses(string entityType, IEnumerable<Udi> udis, string target);
}
