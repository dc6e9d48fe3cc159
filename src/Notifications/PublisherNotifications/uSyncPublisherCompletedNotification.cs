using uSync.Publisher.Models;

namespace uSync.Publisher.Notifications.PublisherNotifications;

/// <summary>
///  Notification fired when a task is completed on the remote server.
/// </summary>
public class uSyncPublisherCompletedNotification(PublisherActionRequest request) : uSyncPublisherRemoteNotification(request)
{
}
