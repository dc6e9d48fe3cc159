/*
 * Runs settings pulls and pushes, background pulls, scheduled pushes and restore points against
 * the two sites shared through the SitesFixture collection. Each result is checked through the
 * local management API or through the files a site writes. Pipelines start through
 * sites.RunPipeline with options from SitesFixture.Options or DocumentOptions. Background runs
 * return early and are then polled by id under processing/{id}. Restore-point tests take a
 * snapshot of a site's restore folder before acting and then require exactly one new subfolder, so
 * no other restore point may be made on that site meanwhile.
 */
using System.Net;
using System.Text.Json.Nodes;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Settings push and pull, background push and pull, restore points.
/// </summary>
[Collection(SitesCollection.Name)]
public class BackgroundAndSettingsTests(SitesFixture sites)
{
    /// <summary>
    /// Lists the restore-point folders under uSync/restore in the site's data folder. A missing
    /// folder gives an empty array instead of an exception, so a "before" snapshot also works on a
    /// fresh site.
    /// </summary>
    private static string[] RestorePoints(string site)
    {
        var folder = Path.Combine(SitesFixture.DataFolder(site), "uSync", "restore");
        return Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
    }

    [Fact]
    public async Task SettingsPullBringsADictionaryItemWithItsTranslations()
    {
        var item = await SiteContent.CreateDictionaryItem(sites.Remote, "PulledGreeting", "Hello from the remote");

        // The options name the server alias remote and the dictionary item by its key. The item is
        // then read back from the local site by the same key.
        var pipeline = await sites.RunPipeline("RealtimeSettingsPullStrategy", SitesFixture.Options("SettingsPull", "remote", "dictionary-item", [item]));

        Assert.Equal("Completed", (string)pipeline["status"]!);
        var local = (await sites.Local.Send(HttpMethod.Get, $"dictionary/{item}"))!;
        Assert.Equal("PulledGreeting", (string)local["name"]!);
        // Translations come back as an array of isoCode and translation pairs, and the en-US entry
        // must hold the text that was set on the remote.
        Assert.Equal("Hello from the remote", (string)local["translations"]!.AsArray().First(x => (string)x!["isoCode"]! == "en-US")!["translation"]!);
    }

    [Fact]
    public async Task SettingsPushStopsAtTheRemotesLicenceGate()
    {
        var item = await SiteContent.CreateDictionaryItem(sites.Local, "PushedGreeting", "Hello from here");

        var pipeline = await sites.RunPipeline("RealtimeSettingsPushStrategy", SitesFixture.Options("SettingsPush", "remote", "dictionary-item", [item]));

        // The refused push is expected as a Failed status with a message in the pipeline JSON, not
        // as an exception.
        Assert.Equal("Failed", (string)pipeline["status"]!);
        Assert.Contains("not supported", (string)pipeline["message"]!);
    }

    [Fact]
    public async Task BackgroundPullCompletesByItself()
    {
        var page = await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Background page", "background title");

        // The until statuses let RunPipeline return once the run reaches Background or Scheduled,
        // before the work is done.
        var pipeline = await sites.RunPipeline("BackgroundPullStrategy", SitesFixture.DocumentOptions("Pull", "remote", page), until: ["Background", "Scheduled"]);
        var id = (string)pipeline["id"]!;
        // Polls every half second for at most 60 tries, about 30 seconds, and stops early on
        // either final status. A run still going after that fails the Completed assertion below.
        for (var i = 0; i < 60 && (string)pipeline["status"]! is not ("Completed" or "Failed"); i++)
        {
            await Task.Delay(500);
            pipeline = (await sites.Local.Send(HttpMethod.Get, $"processing/{id}"))!;
        }

        Assert.Equal("Completed", (string)pipeline["status"]!);
        Assert.Equal("Background page", (string)(await sites.Local.Send(HttpMethod.Get, $"document/{page}"))!["variants"]![0]!["name"]!);
    }

    [Fact]
    public async Task BackgroundPushForTomorrowStaysScheduled()
    {
        var page = await SiteContent.CreatePublishedDocument(sites.Local, SitesFixture.PageType, "Scheduled page", "scheduled title");
        // The round-trip "O" format gives an ISO 8601 UTC text one day ahead, passed as the
        // background_releaseDate custom option.
        var tomorrow = DateTime.UtcNow.AddDays(1).ToString("O");

        var pipeline = await sites.RunPipeline("BackgroundPushStrategy",
            SitesFixture.Options("Push", "remote", "document", [page], custom: new() { ["background_releaseDate"] = tomorrow }), until: ["Background", "Scheduled"]);
        Assert.Equal("Scheduled", (string)pipeline["status"]!);

        // After a second the run is read again by id, to show that it has not started by itself.
        await Task.Delay(1000);
        Assert.Equal("Scheduled", (string)(await sites.Local.Send(HttpMethod.Get, $"processing/{(string)pipeline["id"]!}"))!["status"]!);
    }

    [Fact]
    public async Task APullWithARestorePointKeepsTheLocalVersionFirst()
    {
        // The same key on both sites makes the pull update an existing local page instead of
        // creating one, so there is a local version to snapshot.
        var key = Guid.NewGuid();
        await SiteContent.CreatePublishedDocument(sites.Local, SitesFixture.PageType, "Restored page", "local title", key: key);
        await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Restored page", "remote title", key: key);
        var before = RestorePoints("test-local");
        // An unexecuted run of the same strategy is created first. The pause after it separates
        // that moment from the pull's own, so the timestamp check below can tell which one the
        // restore point carries.
        await sites.Local.Send(HttpMethod.Post, "processing/create", new { processor = "PublisherPipeline", strategy = "RealtimePullStrategy" });
        await Task.Delay(2100); // the strategy is made by now: the pull comes later.

        var pipeline = await sites.RunPipeline("RealtimePullStrategy", SitesFixture.Options("Pull", "remote", "document", [key], createRestorePoint: true));

        Assert.Equal("Completed", (string)pipeline["status"]!);
        // Exactly one new folder must appear, and some file in it must still hold the local title.
        // This shows the snapshot was taken before the pull overwrote the page.
        var point = Assert.Single(RestorePoints("test-local").Except(before));
        Assert.Contains(Directory.GetFiles(point, "*", SearchOption.AllDirectories), x => File.ReadAllText(x).Contains("local title"));
        // The last 14 characters of the Title in restore.json are parsed as yyyyMMddHHmmss, and
        // the first 15 of the folder name as yyyyMMdd_HHmmss. A folder stamped one second after
        // the title passes; one stamped a second before it gives a negative span and fails.
        var titled = DateTime.ParseExact(((string)JsonNode.Parse(File.ReadAllText(Path.Combine(point, "restore.json")))!["Title"]!)[^14..], "yyyyMMddHHmmss", null);
        Assert.InRange(DateTime.ParseExact(Path.GetFileName(point)[..15], "yyyyMMdd_HHmmss", null) - titled, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        Assert.Contains("remote title", (await sites.Local.Send(HttpMethod.Get, $"document/{key}"))!["values"]!.ToJsonString());
    }

    [Fact]
    public async Task ASignedCreateRestorePointLeavesOneOnTheRemote()
    {
        var before = RestorePoints("test-remote");

        // The call is signed with the HMAC scheme and posted to the remote's receive API. The id
        // is a fresh GUID and user is a free label.
        var response = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/CreateRestorePoint", $$"""{"id":"{{Guid.NewGuid()}}","user":"remote test"}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body must parse as JSON with success true, and the single new restore folder must
        // contain restore.json.
        Assert.True((bool)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["success"]!);
        var point = Assert.Single(RestorePoints("test-remote").Except(before));
        Assert.True(File.Exists(Path.Combine(point, "restore.json")));
    }
}
