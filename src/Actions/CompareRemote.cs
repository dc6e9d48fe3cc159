/*
 * Defines the "compareContent" back-office action in the publisher category; it can be assigned as
 * a permission and is discoverable by Umbraco's type scanning.
 */
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Actions
{
    public class CompareRemote : IAction, IDiscoverable
    {
        public string Letter => "~";
        public bool ShowInNotifier => false;

        public bool CanBePermissionAssigned => true;

        public string Icon => "icon-laptop";

        public string Alias => "compareContent";

        public string Category => "publisher";
    }
}
