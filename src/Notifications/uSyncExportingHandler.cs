/*
 * Cancels the uSync export of each content item whose content type alias equals myContentType
 * (case ignored), so those items are left out of exports.
 */
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Extensions;

using uSync.BackOffice;
namespace uSync.Publisher.Notifications;

public class uSyncExportingHandler
    : INotificationHandler<uSyncExportingItemNotification<IContent>>
{
    public void Handle(uSyncExportingItemNotification<IContent> notification)
    {

        if (notification.Item.ContentType.Alias.InvariantEquals("myContentType"))
        {
            notification.Cancel = true;
        }
    }
}
