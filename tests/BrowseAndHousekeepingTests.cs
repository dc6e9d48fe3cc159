/*
 * Exercises remote browsing by the publisher, the signed media endpoints, pack and report
 * clean-up, the health check and its folder action, the registered permission actions, the OpenAPI
 * document and adding servers from a file. Some tests reach services of the in-process site
 * through its dependency container, where no HTTP route leads. Others call a receive API signed
 * with Hmac, or the local management API through SitesFixture. Clean-up tests first create folders
 * on disk, then check which ones the site removed.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Xml.Linq;

using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Actions;

using uSync.Publisher.Configuration;
using uSync.Publisher.Publishers;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Remote browsing, clean-up, the health check, the permissions, the OpenAPI document
///  and servers from a file.
/// </summary>
[Collection(SitesCollection.Name)]
public class BrowseAndHousekeepingTests(SitesFixture sites)
{
    /// <summary>
    /// Resolves a service from the in-process site's container. GetRequiredService throws if the
    /// type is not registered.
    /// </summary>
    private T Service<T>() where T : notnull => sites.InProcess.Services.GetRequiredService<T>();

    /// <summary>
    /// Looks up the publisher registered under the alias realtime and casts it to the browsable
    /// base. The cast throws InvalidCastException if that publisher is of another type.
    /// </summary>
    private SyncBrowsablePublisherBase Publisher
        => (SyncBrowsablePublisherBase)Service<SyncPublisherFactory>().GetPublisherByAlias("realtime")!;

    [Fact]
    public async Task ThePublisherBrowsesTheRemote()
    {
        var page = await SiteContent.CreatePublishedDocument(sites.Remote, SitesFixture.PageType, "Browsed page", "browsed title");

        // Guid.Empty asks for the root. Page 1 of the root must list the new page by key and name,
        // while the page's own folder, which has nothing under it, reports zero pages.
        var folder = await Publisher.GetFolder("remote", Guid.Empty, "document", 1);
        Assert.Contains(folder.Folders, x => x.Key == page && x.Name == "Browsed page");
        Assert.Equal(0, (await Publisher.GetFolder("remote", page, "document", 1)).Pages);

        var view = await Publisher.GetEntityView("remote", page, "document");
        Assert.Equal("Browsed page", view.Name);
        // The view's RemoteUrl must begin with the remote site's base address.
        Assert.StartsWith(sites.RemoteUrl, view.RemoteUrl);

        // the page is not on the in-process site, so a sync would create it.
        var status = Assert.Single(await Publisher.GetStatuses("document", [Udi.Create(Umbraco.Cms.Core.Constants.UdiEntityType.Document, page)], "remote"));
        Assert.Equal("Create", status.Action!.Change);
    }

    [Fact]
    public async Task TheRemoteListsItsMediaForSignedCalls()
    {
        var image = await SiteContent.CreateImage(sites.Remote, "browsed image", SiteContent.Png());

        // Each signed GET returns JSON. The listing of the root, asked for with Guid.Empty, must
        // include the image key among its nodes.
        var folders = JsonNode.Parse(await (await Hmac.SendAsync(HttpMethod.Get, sites.RemoteReceive + $"/uSyncReceiveApi/GetMediaFolders?id={Guid.Empty}")).Content.ReadAsStringAsync())!;
        Assert.Contains(folders["nodes"]!.AsArray(), x => (string)x!["key"]! == image.ToString());

        var entity = JsonNode.Parse(await (await Hmac.SendAsync(HttpMethod.Get, sites.RemoteReceive + $"/uSyncReceiveApi/GetMediaEntity?id={image}")).Content.ReadAsStringAsync())!;
        Assert.Equal("browsed image", (string)entity["name"]!);
        Assert.Equal("media", (string)entity["localItem"]!["entityType"]!);

        var items = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/GetMediaItems", $$"""{"udis":["umb://media/{{image:N}}"]}""");
        Assert.Single(XElement.Parse(await items.Content.ReadAsStringAsync()).Elements());
    }

    [Fact]
    public async Task CleanRemovesThePackFolder()
    {
        var id = Guid.NewGuid();
        // A Content subfolder makes the pack folder non-empty, so Clean has to remove a whole tree
        // and not just an empty folder.
        Directory.CreateDirectory(Path.Combine(SitesFixture.PackFolder("test-remote", id), "Content"));

        var response = await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/Clean", $$"""{"id":"{{id}}"}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(Directory.Exists(SitesFixture.PackFolder("test-remote", id)));
    }

    [Fact]
    public async Task CleanReportFolderHonoursCleanReports()
    {
        var id = Guid.NewGuid();
        // Both sites get a _report folder under the same pack id. Each site follows its own
        // CleanReports setting, so the two outcomes differ.
        foreach (var site in new[] { "test-remote", "test-local" })
            Directory.CreateDirectory(Path.Combine(SitesFixture.PackFolder(site, id), "_report"));

        await Hmac.SendAsync(HttpMethod.Post, sites.RemoteReceive + "/uSyncReceiveApi/CleanReportFolder", $$"""{"id":"{{id}}"}""");
        await Hmac.SendAsync(HttpMethod.Post, sites.LocalUrl + "/umbraco/uSyncReceive/uSyncReceiveApi/CleanReportFolder", $$"""{"id":"{{id}}"}""");

        Assert.False(Directory.Exists(Path.Combine(SitesFixture.PackFolder("test-remote", id), "_report")));
        Assert.True(Directory.Exists(Path.Combine(SitesFixture.PackFolder("test-local", id), "_report"))); // CleanReports is off there
    }

    [Fact]
    public async Task TheHealthCheckCountsPropertiesWithNoMapper()
    {
        // Runs the uSync health-check group and reads the first result message of its first check.
        async Task<string> Message()
        {
            var result = await sites.Local.Send(HttpMethod.Post, "health-check-group/uSync/check");
            return (string)result!["checks"]![0]!["results"]![0]!["message"]!;
        }

        Assert.Contains("uSync Publisher", (await sites.Local.Send(HttpMethod.Get, "health-check-group/uSync"))!.ToJsonString());
        var before = await Message();

        // Adds a document type with one property named member, using the data type of the given
        // key. The test expects this property's editor to have no mapper.
        await SiteContent.CreateDocumentType(sites.Local, Guid.NewGuid(), "memberPage", ("member", "1ea2e01f-ebd8-4ce1-8d71-6b1149e63548"));

        // The message may already count earlier properties. "Found 3 properties with no mappers"
        // splits into words, and word 1 gives 3, so the text expected after the new property is
        // "Found 4 ..."; any other message counts as 0.
        var count = before.StartsWith("Found") ? int.Parse(before.Split(' ')[1]) : 0;
        Assert.Equal($"Found {count + 1} properties with no mappers", await Message());
    }

    [Fact]
    public async Task RemoveFoldersRemovesOnlyOldTempFolders()
    {
        // The target is the "cleaning" folder under the local site's uSync temp folder, which the
        // action below names.
        var temp = Path.Combine(SitesFixture.DataFolder("test-local"), "umbraco", "Data", "TEMP", "uSync", "cleaning");
        var old = Directory.CreateDirectory(Path.Combine(temp, "old")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(temp, "recent")).FullName;
        // One folder's creation time is set seven hours back. The action must delete that folder
        // and keep the new one, so its age limit lies between now and seven hours.
        Directory.SetCreationTimeUtc(old, DateTime.UtcNow.AddHours(-7));

        // Calls the removeFolders action of the health check with this id, naming the subfolder
        // cleaning. No value is needed.
        await sites.Local.Send(HttpMethod.Post, "health-check/execute-action", new
        {
            healthCheck = new { id = "f97b068a-0c80-4b2a-ada9-97b5b5ebca19" },
            alias = "removeFolders", valueRequired = false,
            actionParameters = new Dictionary<string, object> { ["folder"] = "cleaning" },
        });

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent));
    }

    [Fact]
    public void ThePublisherPermissionsAreUmbracoActions()
    {
        // All four publisher aliases must be among the registered Umbraco actions. Subset also
        // allows other actions.
        var aliases = Service<ActionCollection>().Select(x => x.Alias);
        Assert.Subset(aliases.ToHashSet(), new HashSet<string> { "pushContent", "pullContent", "compareContent", "pushContentButton" });
    }

    [Fact]
    public async Task TheOpenApiDocumentDescribesThePublisherApi()
    {
        using var client = new HttpClient();
        // The document is fetched with a plain client, with no signing and no login.
        var document = JsonNode.Parse(await client.GetStringAsync(sites.LocalUrl + "/umbraco/openapi/uSyncPublisher.json"))!;

        Assert.Equal("uSync.Publisher Management Api", (string)document["info"]!["title"]!);
        Assert.NotNull(document["paths"]!["/umbraco/management/api/v1/usync/publisher/SaveServer"]);
        Assert.NotNull(document["components"]!["schemas"]!["PublisherProcessingOptions"]);
    }

    [Fact]
    public void ServersFromAFileAreAddedWhenMissing()
    {
        // The file lists remote, which already exists, with another name and URL, and fromDisk,
        // which does not exist yet.
        File.WriteAllText(Path.Combine(InProcessSite.Folder, "servers.json"), """
            [
              { "alias": "remote", "name": "renamed", "url": "http://127.0.0.1:6999/umbraco", "enabled": true },
              { "alias": "fromDisk", "name": "From disk", "url": "http://127.0.0.1:6998/umbraco", "enabled": true }
            ]
            """);

        Service<SyncServerHelper>().AddServersFromDisk("servers.json");

        var servers = Service<SyncPublishConfigService>().GetServers().ToList();
        // Only the missing server is added. The existing remote keeps its URL pointing at the
        // remote site, so entries already present are not overwritten from the file.
        Assert.Equal("http://127.0.0.1:6998/umbraco", servers.Single(x => x.Alias == "fromDisk").Url);
        Assert.Equal(sites.RemoteUrl + "/umbraco", servers.Single(x => x.Alias == "remote").Url);
    }
}
