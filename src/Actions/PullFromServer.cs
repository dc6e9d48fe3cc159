/*
 * Defines the "pullContent" back-office action in the publisher category; it can be assigned as a
 * permission and is discoverable by Umbraco's type scanning.
 */
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Actions
{
    public class PullFromServer : IAction, IDiscoverable
    {
        public string Letter => "<";
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
        public string Icon => "icon-arrow-left";
        public string Alias => "pullContent";
        public string Category => "publisher";
    }
}
