/*
 * Sends a SignalR message to one connected client when a client id is given and that client
 * resolves, otherwise broadcasts it to every connected client.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR;

using uSync.BackOffice.Hubs;

namespace uSync.Publisher.Queue
{
    internal static class HubExtensions
    {
        public static async Task SendMessage<TObject>(this IHubContext<SyncHub> hubContext, string method, TObject item, string clientId)
        {
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                var client = hubContext?.Clients?.Client(clientId);
                if (client != null)
                {
                    await client.SendAsync(method, item);
                    return;
                }
            }

            // Reached when the id is blank or no client proxy came back.
            await hubContext?.Clients?.All.SendAsync(method, item);
        }
    }
}
