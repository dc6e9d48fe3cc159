/*
 * Runs signed and unsigned calls against the remote site and checks what the local publisher API
 * reports about servers. RemoteTests drives the local back-office API through the fixture's Get,
 * Post and SaveServer helpers and reads the replies as JSON. SignatureTests calls the remote
 * receive API either unsigned or signed by Hmac. One of its tests instead builds the HMAC handler
 * in process, with a clock it can move. All tests share one fixture through the collection, so
 * servers saved by one test stay in the list that the others read.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

using uSync.Publisher.Configuration;
using uSync.Publisher.Security;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Checking a remote site, the signature on receive calls, syncing the server list.
/// </summary>
[Collection(SitesCollection.Name)]
public class RemoteTests(SitesFixture sites)
{
    /// <summary>
    /// Reads the "status" string from the local publisher API's JSON reply; a missing field makes
    /// the cast fail the test.
    /// </summary>
    private async Task<string> Status(string query)
        => (string)(await sites.Get(query))!["status"]!;

    [Fact]
    public async Task CheckServerOfTheRemoteIsUnlicenced()
    {
        // The server points at the remote's /umbraco path, so the check below goes to a running
        // site rather than an empty port.
        await sites.SaveServer("checkRemote", sites.RemoteUrl + "/umbraco");

        Assert.Equal("Unlicenced", await Status("CheckServer?server=checkRemote"));
        // The same site reached by raw URL must give the same answer as by alias; the URL is
        // escaped because it travels as a query value.
        Assert.Equal("Unlicenced", await Status("CheckServerUrl?url=" + Uri.EscapeDataString(sites.RemoteUrl + "/umbraco")));
    }

    [Fact]
    public async Task CheckServerWithAWrongKeyIsUnauthorized()
    {
        // The fixture gives "wrongkey" an app key that the remote does not share, so the port is
        // live but the signed call is refused.
        await sites.SaveServer("wrongkey", $"http://localhost:{SitesFixture.RemotePort}/umbraco");
        Assert.Equal("Unauthorized", await Status("CheckServer?server=wrongkey"));
    }

    /// <summary>
    /// The fixture only starts sites on 5201 and 5202, so nothing listens on 5299 and the check
    /// cannot connect.
    /// </summary>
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
        // Syncing must not remove or duplicate the local copy: exactly one row with that alias is
        // still in the local database.
        Assert.Equal(1L, SitesFixture.QueryDb("test-remote", "SELECT count(*) FROM uSyncPublisherServerConfig WHERE Alias = 'syncSelf'"));

        // Reading the remote's settings with a signed call shows that the list really arrived
        // there, not just that the local call said so.
        var response = await Hmac.SendAsync(HttpMethod.Get, sites.RemoteReceive + "/uSyncPublishSetupApi/GetSettings");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var servers = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["servers"]!.AsArray();
        Assert.Contains(servers, x => (string)x!["alias"]! == "syncTarget");

        // An unknown alias comes back as success false inside a successful HTTP reply, because
        // Post already asserts a success status.
        Assert.False((bool)(await sites.Post("SyncSettings", new { servers = new[] { "noSuchServer" } }))!["success"]!);
    }

    [Fact]
    public async Task AReceiveErrorComesBackAsJson()
    {
        // the licence refuses, so the remote's gated steps throw.
        var response = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/ListRequiredMedia", $$"""{"id":"{{Guid.NewGuid()}}"}""");

        // A failing receive call answers 500 with a JSON body carrying both a message and an
        // exceptionMessage, rather than an empty or HTML error.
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
    /// <summary>
    /// A receive endpoint that every signature test calls; only the authentication result matters
    /// here.
    /// </summary>
    private string Enabled => sites.RemoteReceive + "/uSyncReceiveApi/Enabled";

    [Fact]
    public async Task NoSignatureIsRefused()
    {
        // A plain client sends no Authorization header at all.
        using var client = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Enabled)).StatusCode);
    }

    [Fact]
    public async Task ANonceIsUsedOnce()
    {
        var nonce = Guid.NewGuid().ToString();
        // Both calls carry the same nonce; the second one is refused even though its signature and
        // timestamp are valid.
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, nonce: nonce)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Hmac.SendAsync(HttpMethod.Get, Enabled, nonce: nonce)).StatusCode);
    }

    /// <summary>
    /// Implements both TimeProvider (for the handler options) and ISystemClock (for MemoryCache),
    /// so the nonce cache and the timestamp check read one settable time.
    /// </summary>
    private sealed class Clock : TimeProvider, Microsoft.Extensions.Internal.ISystemClock
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UtcNow => Now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task ANonceIsRefusedForAsLongAsItsTimestampIsAccepted()
    {
        // the handler as the in-process site builds it, with a clock that the test moves on.
        var clock = new Clock();
        // The nonce cache runs on the test clock, so its entries age only when the test moves Now.
        using var cache = new MemoryCache(new MemoryCacheOptions { Clock = clock });
        var options = sites.InProcess.Services.GetRequiredService<IOptionsMonitor<HMACAuthenticationOptions>>();
        // Named options are looked up by scheme name, so this sets the clock for the "clocked"
        // scheme only and leaves the site's own scheme alone.
        options.Get("clocked").TimeProvider = clock;
        // One header is signed once and replayed, so both calls below share its nonce and
        // timestamp.
        var header = Hmac.Sign(new HttpRequestMessage(HttpMethod.Get, Enabled), timestamp: clock.Now.ToUnixTimeSeconds()).Headers.Authorization!.ToString();

        async Task<bool> Authenticate()
        {
            // A new handler is made per call; only the shared cache carries the used nonce from
            // the first call to the second.
            var handler = new HMACAuthenticationHandler(sites.InProcess.Services.GetRequiredService<SyncPublishConfigService>(), options, NullLoggerFactory.Instance, UrlEncoder.Default, cache);
            var context = new DefaultHttpContext();
            context.Request.Method = "GET";
            context.Request.Scheme = "http";
            context.Request.Host = new HostString(new Uri(Enabled).Authority);
            context.Request.Path = new Uri(Enabled).AbsolutePath;
            context.Request.Headers.Authorization = header;
            // Initialising with the scheme name "clocked" makes the handler read the options
            // changed above.
            await handler.InitializeAsync(new AuthenticationScheme("clocked", null, typeof(HMACAuthenticationHandler)), context);
            return (await handler.AuthenticateAsync()).Succeeded;
        }

        Assert.True(await Authenticate());
        clock.Now += TimeSpan.FromMinutes(4); // resent within the allowed drift
        Assert.False(await Authenticate());
    }

    [Fact]
    public async Task AnOldTimestampIsRefused()
    {
        // Six minutes old is refused while four minutes old is accepted, so the allowed drift lies
        // between those two.
        var old = DateTimeOffset.UtcNow.AddMinutes(-6).ToUnixTimeSeconds();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Hmac.SendAsync(HttpMethod.Get, Enabled, timestamp: old)).StatusCode);

        var recent = DateTimeOffset.UtcNow.AddMinutes(-4).ToUnixTimeSeconds();
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, timestamp: recent)).StatusCode);
    }

    [Fact]
    public async Task ATimestampThatIsNoUnixTimeIsRefused()
    {
        using var client = new HttpClient();
        // "abc" is not a number, and "99999999999999" seconds is beyond the range that
        // DateTimeOffset can hold as a Unix time.
        foreach (var timestamp in new[] { "abc", "99999999999999" })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Enabled);
            // The header is built by hand in the "hmacauth" form appId:signature:nonce:timestamp,
            // so that any timestamp text can be sent.
            request.Headers.Authorization = new AuthenticationHeaderValue("hmacauth", $"{Hmac.AppId}:signature:{Guid.NewGuid()}:{timestamp}");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
        }
    }

    [Fact]
    public async Task TheHostMayBeInTheSignatureOrNot()
    {
        // Signatures are accepted whether or not the host is part of the signed data.
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, includeHost: true)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Hmac.SendAsync(HttpMethod.Get, Enabled, includeHost: false)).StatusCode);
    }

    [Fact]
    public async Task ASignatureForAnotherPathIsRefused()
    {
        using var client = new HttpClient();
        var request = Hmac.Sign(new HttpRequestMessage(HttpMethod.Get, Enabled));
        // The request is signed for the Enabled path and then redirected to another path, so the
        // signature no longer matches.
        request.RequestUri = new Uri(sites.RemoteReceive + "/uSyncPublishSetupApi/GetSettings");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
    }
}
