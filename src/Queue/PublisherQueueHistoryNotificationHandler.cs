/*
 * Keeps the queued-action history in step with each completed publisher action. It clears the
 * history for the result's id when the result asks for a reset, then saves any actions the result
 * carries.
 */
using System.Linq;

using Umbraco.Cms.Core.Events;

using uSync.Expansions.Core.Queue.Services;
using uSync.Publisher.Notifications.PublisherNotifications;

namespace uSync.Publisher.Queue
{
    internal class PublisherQueueHistoryNotificationHandler : INotificationHandler<uSyncPublisherActionCompletedNotification>
    {
        private readonly ISyncLogHistoryService _queueHistoryService;

        public PublisherQueueHistoryNotificationHandler(ISyncLogHistoryService queueHistoryService)
        {
            _queueHistoryService = queueHistoryService;
        }

        public void Handle(uSyncPublisherActionCompletedNotification notification)
        {
            if (notification.Result.ResetActions)
                _queueHistoryService.ClearQueuedActions(notification.Result.Id);

            // Clearing comes before saving, so the actions from this result are stored after the
            // reset.
            if (notification.Result.Actions != null && notification.Result.Actions.Any())
            {
                _queueHistoryService.SaveQueuedActions(notification.Result.Id, notification.Result.Actions);
            }
        }
    }
}
