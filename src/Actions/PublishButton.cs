/*
 * Defines the "pushContentButton" back-office action in the publisher category; it can be assigned
 * as a permission and is discoverable by type scanning.
 */
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Actions
{
    public class PublishButton : IAction, IDiscoverable
    {
        public string Letter => "^";
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
        public string Icon => "icon-arrow-up";
        public string Alias => "pushContentButton";
        public string Category => "publisher";
    }
}
