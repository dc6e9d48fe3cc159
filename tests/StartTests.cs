using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Job 1: Umbraco composes the plug-in and its migration plan creates the server table.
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

        Assert.Equal(1L, SitesFixture.QueryDb("test-local", "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='uSyncPublisherServerConfig'"));
    }
}
