/*
 * Checks the local site's server API end to end: saving, finding by alias, URL or key, copying,
 * ordering, sharing and deleting servers. Each test saves servers through the fixture and then
 * reads them back with GetAllServers, GetServers or GetServerByUrl, sometimes checking the SQLite
 * table directly. Servers saved by any test stay in the shared list, so assertions check
 * membership or filter to their own aliases rather than expecting an exact list. One test saves a
 * server for the local site itself, whose allowed servers decide which servers may be pushed to or
 * pulled from.
 */
using System.Text.Json.Nodes;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  The servers API keeps the servers in uSyncPublisherServerConfig.
/// </summary>
[Collection(SitesCollection.Name)]
public class ServerTests(SitesFixture sites)
{
    /// <summary>
    /// Collects the aliases from a JSON array of servers.
    /// </summary>
    private static string[] Aliases(JsonNode? servers)
        => servers!.AsArray().Select(x => (string)x!["alias"]!).ToArray();

    /// <summary>
    /// First throws if the alias is absent, which fails the test rather than returning an empty
    /// list.
    /// </summary>
    private static string[] Allowed(JsonNode? servers, string alias)
        => servers!.AsArray().First(x => (string)x!["alias"]! == alias)!["allowedServers"]!.AsArray().Select(x => (string)x!["alias"]!).ToArray();

    [Fact]
    public async Task SaveServerAddsARowAndTheGetsReturnIt()
    {
        Assert.True((bool)(await sites.SaveServer("save1", "http://127.0.0.1:6101/umbraco"))!);

        // The API reply alone is not trusted; the row must exist in the local site's database.
        Assert.Equal(1L, SitesFixture.QueryDb("test-local", "SELECT count(*) FROM uSyncPublisherServerConfig WHERE Alias = 'save1'"));
        Assert.Contains("save1", Aliases(await sites.Get("GetAllServers?enabledOnly=false")));
        Assert.Contains("save1", Aliases(await sites.Get("GetServers")));

        var byUrl = await sites.Get("GetServerByUrl?url=" + Uri.EscapeDataString("http://127.0.0.1:6101/umbraco"));
        Assert.Equal("save1", (string)byUrl!["alias"]!);
        // Looking up by URL ignores case: an upper-case scheme and path still find save1.
        Assert.Equal("save1", (string)(await sites.Get("GetServerByUrl?url=" + Uri.EscapeDataString("HTTP://127.0.0.1:6101/UMBRACO")))!["alias"]!);

        // The key comes from the URL lookup, so all three lookups must agree on one server.
        var byKey = await sites.Get("GetServer?key=" + (string)byUrl["key"]!);
        Assert.Equal("http://127.0.0.1:6101/umbraco", (string)byKey!["url"]!);
    }

    [Fact]
    public async Task ANewServerIsAllowedOnTheOthersAndTheyOnIt()
    {
        await sites.SaveServer("pairA", "http://127.0.0.1:6201/umbraco");
        await sites.SaveServer("pairB", "http://127.0.0.1:6202/umbraco");

        var all = await sites.Get("GetAllServers?enabledOnly=false");
        // Saving a server adds it to the allowed lists of the existing servers and adds them to
        // its own list, in both directions.
        Assert.Contains("pairA", Allowed(all, "pairB"));
        Assert.Contains("pairB", Allowed(all, "pairA"));
    }

    [Fact]
    public async Task CopyOrderAddToAllAndDelete()
    {
        await sites.SaveServer("copySource", "http://127.0.0.1:6301/umbraco");
        await sites.SaveServer("orderOther", "http://127.0.0.1:6302/umbraco");

        Assert.True((bool)(await sites.Post("CopyServer", new { alias = "copySource", name = "copy target", url = "http://127.0.0.1:6303/umbraco" }))!);
        // The request does not give the copy an alias, so the copy is found by its unique URL and
        // its alias is read from the reply.
        var copy = (await sites.Get("GetAllServers?enabledOnly=false"))!.AsArray().Single(x => (string)x!["url"]! == "http://127.0.0.1:6303/umbraco");
        var copyAlias = (string)copy!["alias"]!;
        Assert.Equal("copy target", (string)copy["name"]!);

        await sites.Post("SetServerOrder", new[] { "orderOther", copyAlias, "copySource" });
        // Other tests' servers share the list, so only these three aliases are kept before
        // checking their order.
        var ordered = Aliases(await sites.Get("GetAllServers?enabledOnly=false")).Where(x => x is "orderOther" or "copySource" || x == copyAlias);
        Assert.Equal(["orderOther", copyAlias, "copySource"], ordered);

        Assert.True((bool)(await sites.Get("AddToAllServers?server=" + copyAlias))!);
        // After AddToAllServers, the copy shows up in the allowed list of another server.
        Assert.Contains(copyAlias, Allowed(await sites.Get("GetAllServers?enabledOnly=false"), "orderOther"));

        var key = (string)copy["key"]!;
        Assert.True((bool)(await sites.Publisher(HttpMethod.Delete, "DeleteServer?key=" + key))!);
        var left = await sites.Get("GetAllServers?enabledOnly=false");
        Assert.DoesNotContain(copyAlias, Aliases(left));
        // Deleting removes the server both from the list and from every other server's allowed
        // list.
        Assert.DoesNotContain(copyAlias, Allowed(left, "orderOther"));
        // Matching both the upper-case and the returned form of the key keeps the count zero
        // whichever casing is stored.
        Assert.Equal(0L, SitesFixture.QueryDb("test-local", $"SELECT count(*) FROM uSyncPublisherServerConfig WHERE Key = '{key.ToUpperInvariant()}' OR Key = '{key}'"));
    }

    [Fact]
    public async Task GetServersForPullListsOnlyServersThisSiteMayPullFrom()
    {
        // this site itself, allowed to push to one server and to pull from another.
        await sites.SaveServer("modePush", "http://127.0.0.1:6401/umbraco");
        await sites.SaveServer("modePull", "http://127.0.0.1:6402/umbraco");
        // A server at this site's own URL is this site; its allowed servers and their push and
        // pull flags decide what GetServers offers.
        await sites.SaveServer("self", sites.LocalUrl + "/umbraco", new[]
        {
            new { alias = "modePush", name = "modePush", icon = "icon-server", push = true, pull = false },
            new { alias = "modePull", name = "modePull", icon = "icon-server", push = false, pull = true },
        });

        var pull = Aliases(await sites.Get("GetServers?action=pull"));
        Assert.Contains("modePull", pull);
        Assert.DoesNotContain("modePush", pull);
        // Only modePush may be pushed to, so the push list is exactly that one alias.
        Assert.Equal(["modePush"], Aliases(await sites.Get("GetServers?action=push")));

        // The self entry is deleted so that later tests are not limited by its allowed list.
        await sites.Publisher(HttpMethod.Delete, "DeleteServer?key=" + (string)(await sites.Get("GetServerByUrl?url=" + Uri.EscapeDataString(sites.LocalUrl + "/umbraco")))!["key"]!);

        // a server saved with the old base url is this site too.
        await sites.SaveServer("selfBase", "http://127.0.0.1:6403/umbraco", new[] { new { alias = "modePush", name = "modePush", icon = "icon-server", push = true, pull = false } }, baseUrl: sites.LocalUrl);
        // The URL differs from this site's, but the base URL matches, so the push list is again
        // exactly modePush.
        Assert.Equal(["modePush"], Aliases(await sites.Get("GetServers?action=push")));
        await sites.Publisher(HttpMethod.Delete, "DeleteServer?key=" + (string)(await sites.Get("GetServerByUrl?url=" + Uri.EscapeDataString("http://127.0.0.1:6403/umbraco")))!["key"]!);
    }

    [Fact]
    public async Task AvailableServersAreEmptyWithoutALicence()
    {
        await sites.SaveServer("available", "http://127.0.0.1:6501/umbraco");
        // The test saves a server, yet the list still comes back empty.
        Assert.Empty((await sites.Post("GetAvailableServers", new { mode = "Push", enabledOnly = false }))!.AsArray());
    }
}
