/*
 * Runs realtime pulls and pushes through the processing pipeline between the local and remote
 * sites, then checks the outcome on each site. The file also tests the system-file hashing of a
 * pack. Pull tests create content on the remote and read it back through the local management API.
 * The push test checks the local pack folder and confirms that the page never reached the remote.
 * The system-file tests write a script under App_Plugins, then call either the signed
 * PullExportSystem endpoint or the in-process SyncPublishService.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

using Microsoft.Extensions.DependencyInjection;

using uSync.Core;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Pull and push content and media through the processing pipeline; the system files of a pack.
/// </summary>
[Collection(SitesCollection.Name)]
public class PublishTests(SitesFixture sites)
{
    /// <summary>
    /// Collects the change names from results.actions. Missing results or actions give an empty
    /// array, so the assertions below fail on content instead of on a null.
    /// </summary>
    private static string[] Changes(JsonNode pipeline)
        => pipeline["results"]?["actions"]?.AsArray().Select(x => (string)x!["change"]!).ToArray() ?? [];

    [Fact]
    public async Task PullBringsDocumentsChildrenAndImages()
    {
        // The image is referenced by the parent, and the child sits under the parent. Pulling the
        // parent alone must bring all three.
        var image = await SiteContent.CreateImage(sites.Remote, "pulled image", SiteContent.Png());
        var parent = await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Pulled parent", "parent title", image: image);
        var child = await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Pulled child", "child title", parent);

        var pipeline = await sites.RunPipeline("RealtimePullStrategy", SitesFixture.DocumentOptions("Pull", "remote", parent));
        Assert.Equal("Completed", (string)pipeline["status"]!);

        var local = (await sites.Local.Send(HttpMethod.Get, $"document/{parent}"))!;
        Assert.Equal("Pulled parent", (string)local["variants"]![0]!["name"]!);
        Assert.Equal("Published", (string)local["variants"]![0]!["state"]!);
        Assert.Equal("parent title", (string)local["values"]!.AsArray().First(x => (string)x!["alias"]! == "title")!["value"]!);
        // The image key must appear somewhere in the page's values, showing the reference survived
        // the pull.
        Assert.Contains(image.ToString(), local["values"]!.ToJsonString());

        var localChild = (await sites.Local.Send(HttpMethod.Get, $"item/document?id={child}"))![0]!;
        Assert.Equal(parent.ToString(), (string)localChild["parent"]!["id"]!);
        Assert.Equal("Published", (string)localChild["variants"]![0]!["state"]!);

        var media = (await sites.Local.Send(HttpMethod.Get, $"media/{image}"))!;
        // src is a web path, so adding it to the local wwwroot path must name the copied file on
        // the local disk.
        var src = (string)media["values"]!.AsArray().First(x => (string)x!["alias"]! == "umbracoFile")!["value"]!["src"]!;
        Assert.True(File.Exists(Path.Combine(SitesFixture.DataFolder("test-local"), "wwwroot") + src), src);
    }

    [Fact]
    public async Task PullingAgainReportsNoChange()
    {
        var page = await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Pulled twice", "same title");

        // The first pull creates the page. The second must report at least one action, and every
        // action must be NoChange.
        var first = await sites.RunPipeline("RealtimePullStrategy", SitesFixture.DocumentOptions("Pull", "remote", page));
        Assert.Equal("Completed", (string)first["status"]!);
        Assert.Contains("Create", Changes(first));

        var second = await sites.RunPipeline("RealtimePullStrategy", SitesFixture.DocumentOptions("Pull", "remote", page));
        Assert.Equal("Completed", (string)second["status"]!);
        Assert.NotEmpty(Changes(second));
        Assert.All(Changes(second), x => Assert.Equal("NoChange", x));
    }

    [Fact]
    public async Task PushStopsWhereTheRemoteRefusesForWantOfALicence()
    {
        var page = await SiteContent.CreatePublishedDocument(sites.Local, SitesFixture.PageType, "Pushed page", "pushed title");

        var pipeline = await sites.RunPipeline("RealtimePushStrategy", SitesFixture.DocumentOptions("Push", "remote", page));

        // The run must fail and carry both the upload failure and the remote's "not supported"
        // reason in its message.
        Assert.Equal("Failed", (string)pipeline["status"]!);
        Assert.Contains("Upload fail", (string)pipeline["message"]!);
        Assert.Contains("not supported", (string)pipeline["message"]!);

        // the local steps ran: the items were exported into the pack folder before the upload.
        var pack = Path.Combine(SitesFixture.DataFolder("test-local"), "umbraco", "Data", "TEMP", "uSync", "receive");
        Assert.Contains(Directory.GetFiles(pack, "*", SearchOption.AllDirectories), x => File.ReadAllText(x).Contains(page.ToString()));

        // The remote is asked directly through its management API, and NotFound shows that no part
        // of the push landed there.
        var remote = await sites.Remote.GetAsync($"/umbraco/management/api/v1/document/{page}");
        Assert.Equal(HttpStatusCode.NotFound, remote.StatusCode);
    }

    [Fact]
    public async Task AUserWithoutThePullPermissionIsRefused()
    {
        // Creates a user in the user group with the given key, then logs in with the shared test
        // password.
        await SiteContent.CreateUser(sites.Local, "pull-refused@example.com", "44dc260e-b4d4-4dd9-9081-eec5598f1641");
        using var client = await SitesFixture.LoginAsync(sites.LocalUrl, "pull-refused@example.com", SiteContent.Password);

        var response = await client.PostAsJsonAsync("/umbraco/management/api/v1/processing/create", new { processor = "PublisherPipeline", strategy = "RealtimePullStrategy" });

        // Creating a pull run without the pull permission gets a 400 response whose body mentions
        // permission.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("permission", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Writes a small script with a random name under App_Plugins/systemTest and returns its
    /// relative path. The tests look for this same text in the pack and the reports.
    /// </summary>
    private static string WriteSystemFile(string contentRoot)
    {
        var name = $"App_Plugins/systemTest/{Guid.NewGuid():N}.js";
        Directory.CreateDirectory(Path.Combine(contentRoot, "App_Plugins", "systemTest"));
        File.WriteAllText(Path.Combine(contentRoot, name), "export const system = true;");
        return name;
    }

    [Fact]
    public async Task PullExportSystemHashesTheSystemFilesIntoThePack()
    {
        var name = WriteSystemFile(SitesFixture.DataFolder("test-remote"));
        var id = Guid.NewGuid();

        var response = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/PullExportSystem", $$"""{"id":"{{id}}"}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Some file directly in the pack folder must name the new script.
        Assert.Contains(Directory.GetFiles(SitesFixture.PackFolder("test-remote", id)), x => File.ReadAllText(x).Contains(name));
    }

    [Fact]
    public async Task TheSystemFileReportListsTheFilesTheSiteLacks()
    {
        // the report and list endpoints are behind the licence gate, so through the service as the site registers it.
        var service = sites.InProcess.Services.GetRequiredService<SyncPublishService>();
        var name = WriteSystemFile(InProcessSite.Folder);
        // One request id ties the hashes written by HashSystemFiles to the later lookups made with
        // the same request.
        var request = new SyncPublishRequest(Guid.NewGuid());
        await service.HashSystemFiles(request);

        // Right after hashing, the site has every file, so no file is required and the report has
        // no actions.
        Assert.Empty(await service.GetRequiredSystemFileNames(request));
        Assert.Empty((await service.ReportSystemChanges(request)).Actions);

        File.Delete(Path.Combine(InProcessSite.Folder, name));

        // Once the script is deleted, it alone is required, and the report has a single Create
        // action named after it.
        Assert.Equal([name], await service.GetRequiredSystemFileNames(request));
        var action = Assert.Single((await service.ReportSystemChanges(request)).Actions);
        Assert.Equal((name, ChangeType.Create), (action.Name, action.Change));
    }
}
