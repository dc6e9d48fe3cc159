using System.Net;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Umbraco composes the plug-in and its migration plan creates the server table; a site without
///  content shows the plug-in's no-nodes page.
/// </summary>
[Collection(SitesCollection.Name)]
public class StartTests(SitesFixture sites)
{
    [Fact]
    public async Task SiteRunsAndHasTheServerTable()
    {
        using var client = new HttpClient();
        var status = await client.GetStringAsync($"{sites.LocalUrl}/umbraco/management/api/v1/server/status");
        Assert.Contains("\"Run\"", status);

        // SQLite returns count(*) as a 64-bit integer, so the expected value must be 1L, not 1.
        Assert.Equal(1L, SitesFixture.QueryDb("test-local", "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='uSyncPublisherServerConfig'"));
    }

    [Fact]
    public async Task SiteWithoutContentShowsThePluginsNoNodesPage()
    {
        // This uses the in-process copy, where the database was never given content.
        using var client = sites.InProcess.CreateClient();
        var response = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("This site has no published content yet", await response.Content.ReadAsStringAsync());
    }
}
