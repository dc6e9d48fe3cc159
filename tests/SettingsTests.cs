/*
 * Checks the local site's settings API: a changed settings document saves and reads back, user
 * groups come from the site, and descendants are counted. Media folders are made through the
 * fixture, and a node id is read from SQLite.
 */
using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  The settings API.
/// </summary>
[Collection(SitesCollection.Name)]
public class SettingsTests(SitesFixture sites)
{
    [Fact]
    public async Task SavedDefaultSettingsComeBack()
    {
        var settings = await sites.Get("GetSettings");
        var server = settings!["server"]!;
        // Each send setting is an object with its own value, so the flag is set inside "value".
        server["sendSettings"]!["includeAncestors"]!["value"] = true;
        server["sendSettings"]!["message"] = "saved message";
        server["publisher"] = "background";

        Assert.True((bool)(await sites.Post("SaveSettings", settings))!);

        var saved = (await sites.Get("GetSettings"))!["server"]!;
        Assert.True((bool)saved["sendSettings"]!["includeAncestors"]!["value"]!);
        Assert.Equal("saved message", (string)saved["sendSettings"]!["message"]!);
        Assert.Equal("background", (string)saved["publisher"]!);
        // ReloadSettings answers true after the save.
        Assert.True((bool)(await sites.Get("ReloadSettings"))!);
    }

    [Fact]
    public async Task UserGroupsAreTheSitesGroups()
    {
        var groups = (await sites.Get("GetUserGroups"))!.AsArray().Select(x => (string)x!["alias"]!);
        Assert.Contains("admin", groups);
        Assert.Contains("editor", groups);
    }

    [Fact]
    public async Task DescendantCountCountsTheNodesBelow()
    {
        // A chain of three folders: top, middle below top, bottom below middle.
        var top = await sites.CreateMediaFolder("count top");
        var middle = await sites.CreateMediaFolder("count middle", top);
        await sites.CreateMediaFolder("count bottom", middle);
        // The API takes the integer node id, read from umbracoNode by the folder's key in upper
        // case.
        var topId = SitesFixture.QueryDb("test-local", $"SELECT id FROM umbracoNode WHERE uniqueId = '{top.ToString().ToUpperInvariant()}'");

        // The count excludes the top node itself: middle and bottom make 2.
        Assert.Equal(2, (int)(await sites.Get("GetDescendantCount?id=" + topId))!);
    }

    [Fact]
    public async Task ButtonsArePush()
        => Assert.Equal("push", (string)(await sites.Get("GetButtons"))![0]!);
}
