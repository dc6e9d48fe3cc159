using Umbraco.Cms.Core.Notifications;

using uSync.Publisher.Models;

namespace uSync.Publisher.Notifications.PublisherNotifications;

/// <summary>
///  Remote notification expects a request from the publisher set
/// </summary>
/// <remarks>
///  The request holds information about the request object that has
///  been sent by the server.
/// </remarks>
public abstract class uSyncPublisherRemoteNotification(PublisherActionRequest request) : INotification
{
    /// <summary>
    ///  The request (to publish)
    /// </summary>
    public PublisherActionRequest Request { get; set; } = request;
}
