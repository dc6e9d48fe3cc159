// Stand-in for uSync.Backoffice.Management.Api (uSync's management API library): the action-to-view mapping that the publisher calls.
using uSync.BackOffice;
using uSync.Backoffice.Management.Api.Models;

namespace uSync.Backoffice.Management.Api.Extensions;

/// <summary>Maps actions to their API view.</summary>
public static class uSyncActionViewExtensions
{
    public static uSyncActionView ToActionView(this uSyncAction? action)
        => action is null ? new() : new()
        {
            Key = action.Key,
            Name = action.Name,
            ItemType = action.ItemType,
            Change = action.Change.ToString(),
            Success = action.Success,
            Message = action.Message
        };
}
