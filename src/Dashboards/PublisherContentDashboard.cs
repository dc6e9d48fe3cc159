/*
 * Registers a dashboard in the content section that shows the shared browser view from the plugin
 * folder to users granted through the admin or uSyncBrowser access rules.
 */
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Dashboards;
using Umbraco.Cms.Core.Routing;

namespace uSync.Publisher.Dashboards;

[Weight(29)]
public class PublisherContentDashboard : IDashboard
{
    public string[] Sections => ["content"];

    public IAccessRule[] AccessRules =>
    [
        new AccessRule { Type = AccessRuleType.Grant, Value = "admin" },
        new AccessRule { Type = AccessRuleType.Grant, Value = "uSyncBrowser" }
    ];

    public string Alias => "usyncContentDashboard";

    public string View
        => WebPath.Combine(uSyncPublisher.PluginFolder, "dashboard/browser.html");
}
