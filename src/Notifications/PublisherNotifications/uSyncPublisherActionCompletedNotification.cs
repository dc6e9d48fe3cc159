using Umbraco.Cms.Core.Notifications;

using uSync.Publisher.Models;

namespace uSync.Publisher.Notifications.PublisherNotifications;

/// <summary>
///  Notification fired when a task is completed.
/// </summary>
public class uSyncPublisherActionCompletedNotification(PublisherActionResult result) : INotification
{
    /// <summary>
    /// Settable, so a handler can put a different result object in place.
    /// </summary>
    public PublisherActionResult Result { get; set; } = result;
}
