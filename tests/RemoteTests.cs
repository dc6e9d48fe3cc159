using System.Net;
using System.Text.Json.Nodes;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Jobs 4 and 5: checking a remote site, the signature on receive calls, syncing the server list.
/// </summary>
[Collection(SitesCollection.Name)]
public class RemoteTests(SitesFixture sites)
{
    private async Task<string> Status(string query)
        => (string)(await sites.Get(query))!["status"]!;

    [Fact]
    public async Task CheckServerOfTheRemoteIsUnlicenced()
    {
        await sites.SaveServer("checkRemote", sites.RemoteUrl + "/umbraco");

        Assert.Equal("Unlicenced", await Status("CheckServer?server=checkRemote"));
        Assert.Equal("Unlicenced", await Status("CheckServerUrl?url=" + Uri.EscapeDataString(sites.RemoteUrl + "/umbraco")));
    }

    [Fact]
    public async Task CheckServerWithAWrongKeyIsUnauthorized()
    {
        await sites.SaveServer("wrongkey", $"http://localhost:{SitesFixture.RemotePort}/umbraco");
        Assert.Equal("Unauthorized", await Status("CheckServer?server=wrongkey"));
    }

    [Fact]
    public async Task CheckServerUrlWithNoSiteThereIsUnreachable()
        => Assert.Equal("Unreachable", await Status("CheckServerUrl?url=" + Uri.EscapeDataString("http://127.0.0.1:5299/umbraco")));

    [Fact]
    public async Task SyncSettingsCopiesTheServerListToTheRemote()
    {
        await sites.SaveServer("syncTarget", sites.RemoteUrl + "/umbraco");
        await sites.SaveServer("syncSelf", sites.LocalUrl + "/umbraco");

        var result = await sites.Post("SyncSettings", new { servers = new[] { "syncTarget", "syncSelf" } });

        Assert.True((bool)result!["servers"]!["syncTarget"]!);
        Assert.False((bool)result["servers"]!["syncSelf"]!); // the local site does not take incoming settings
        Assert.Equal(1L, SitesFixture.QueryDb("test-remote", "SELECT count(*) FROM uSyncPublisherServerConfig WHERE Alias = 'syncSelf'"));

        var response = await Hmac.SendAsync(HttpMethod.Get, sites.RemoteReceive + "/uSyncPublishSetupApi/GetSettings");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var servers = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["servers"]!.AsArray();
        Assert.Contains(servers, x => (string)x!["alias"]! == "syncTarget");
    }

    [Fact]
    public async Task AReceiveErrorComesBackAsJson()
    {
        // the licence refuses, so the remote's gated steps throw.
        var response = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/ListRequiredMedia", $$"""{"id":"{{Guid.NewGuid()}}"}""");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.NotNull(body["message"]);
        Assert.NotNull(body["exceptionMessage"]);
    }
}

/// <summary>
///  The rules of the signature on receive calls.
/// </summary>
[Collection(SitesCollection.Name)]
public class SignatureTests(SitesFixture sites)
{
    private string Enabled => sites.RemoteReceive + "/uSyncReceiveApi/Enabled";

    [Fact]
    public async Task NoSignatureIsRefused()
    {
        using var client = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Enabled)).StatusCode);
    }

    [Fact]
    public async Task ANonceIsUsedOnce()
    {
        var nonce = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, nonce: nonce)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Hmac.SendAsync(HttpMethod.Get, Enabled, nonce: nonce)).StatusCode);
    }

    [Fact]
    public async Task AnOldTimestampIsRefused()
    {
        var old = DateTimeOffset.UtcNow.AddMinutes(-6).ToUnixTimeSeconds();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Hmac.SendAsync(HttpMethod.Get, Enabled, timestamp: old)).StatusCode);

        var recent = DateTimeOffset.UtcNow.AddMinutes(-4).ToUnixTimeSeconds();
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, timestamp: recent)).StatusCode);
    }

    [Fact]
    public async Task TheHostMayBeInTheSignatureOrNot()
    {
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, includeHost: true)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, includeHost: false)).StatusCode);
    }

    [Fact]
    public async Task ASignatureForAnotherPathIsRefused()
    {
        using var client = new HttpClient();
        var request = Hmac.Sign(new HttpRequestMessage(HttpMethod.Get, Enabled));
        request.RequestUri = new Uri(sites.RemoteReceive + "/uSyncPublishSetupApi/GetSettings");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
    }
}
