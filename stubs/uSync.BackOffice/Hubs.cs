// Stand-in for uSync.BackOffice (uSync's back-office library): the SignalR hub and the client service that reports progress through it.
using Microsoft.AspNetCore.SignalR;

using uSync.BackOffice.Models;

namespace uSync.BackOffice.Hubs;

/// <summary>SignalR hub (at /umbraco/SyncHub) that progress messages go through.</summary>
public class SyncHub : Hub { }

/// <summary>Helpers for sending through the hub.</summary>
public static class SyncHubExtensions
{
    /// <summary>Send a message to every client of the hub.</summary>
    public static Task SendMessage<TObject>(this IHubContext<SyncHub> hubContext, string method, TObject item)
        => hubContext.Clients.All.SendAsync(method, item);
}

/// <summary>A progress update message (text, count and total).</summary>
public class uSyncUpdateMessage
{
    public string? Message { get; set; }
    public int Count { get; set; }
    public int Total { get; set; }
}

/// <summary>Sends progress to one client of the hub.</summary>
public class HubClientService(IHubContext<SyncHub> hubContext, string clientId)
{
    /// <summary>Callbacks that send "Add" and "Update" messages to the client.</summary>
    public uSyncCallbacks Callbacks() => new(
        summary => Send("Add", summary),
        (message, count, total) => Send("Update", new uSyncUpdateMessage { Message = message, Count = count, Total = total }));

    private void Send(string method, object message)
    {
        if (string.IsNullOrWhiteSpace(clientId)) return;
        hubContext.Clients.Client(clientId).SendAsync(method, message).GetAwaiter().GetResult();
    }
}
