/*
 * Contract for a stepped publish run keyed by one Guid: check it exists, start it with server,
 * mode and items, then advance it per Process call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using uSync.Core.Sync;
using uSync.Publisher.Models;

namespace uSync.Publisher.Client
{
    public interface IPublisherStateService
    {
        bool HasProcess(Guid id);
        Guid Intiailize(Guid id, string serverAlias, PublishMode mode, IEnumerable<SyncItem> items);
        Task<SyncActionState> Process(Guid id);
    }
}
