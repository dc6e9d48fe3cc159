using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Dashboards;
using Umbraco.Cms.Core.Routing;

namespace uSync.Publisher.Dashboards;

/// <summary>
///  Media browsing dashboard - to browse the remote server/s uSync items.
/// </summary>
[Weight(20)]
public class PublisherMediaDashboard : IDashboard
{
    /// <inheritdoc />
    public string[] Sections => ["media"];

    /// <inheritdoc/>
    public IAccessRule[] AccessRules =>
    [
        new AccessRule { Type = AccessRuleType.Grant, Value = "admin" },
        new AccessRule { Type = AccessRuleType.Grant, Value = "uSyncBrowser" }
    ];

    /// <inheritdoc />
    public string Alias => "usyncMediaDashboard";

    /// <inheritdoc/>
    public string View
        => WebPath.Combine(uSyncPublisher.PluginFolder, "dashboard/browser.html");
}
