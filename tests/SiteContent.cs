/*
 * Makes test content on a site through its back-office Management API, using an HttpClient that
 * the fixture has already logged in. Send is the shared JSON call: it asserts a success status and
 * parses any body. The create helpers build request bodies from anonymous objects and return the
 * key they chose, so callers can refer to the new item. Some steps need two calls in order: a
 * document type is created and then updated to allow itself, an image file is uploaded before its
 * media item names it, a document is created before it is published, and a user is created before
 * its password is set.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Makes content on a site through Umbraco's own Management API, as an editor would.
/// </summary>
public static class SiteContent
{
    /// <summary>
    /// Fixed ids that the requests below send as data type, media type and user group ids.
    /// </summary>
    public const string TextString = "0cc0eba1-9960-42c9-bf9b-60e150b429ae";
    public const string MediaPicker = "4309a3ea-0d78-4329-a06c-c80b036af19a";
    public const string ImageType = "cc07b313-0843-4aa8-bbda-871c8da728c8";
    public const string AdminGroup = "e5e7f6c8-7f9c-4b5b-8d5d-9e1e5a4f7e4d";

    /// <summary>
    /// A relative path, so the client must have a BaseAddress, as the fixture's logged-in clients
    /// do.
    /// </summary>
    private const string Api = "/umbraco/management/api/v1/";

    /// <summary>
    /// Fails the test with method, path, status and body on any non-success reply; an empty or
    /// whitespace body returns null.
    /// </summary>
    public static async Task<JsonNode?> Send(this HttpClient client, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, Api + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>
    ///  give a user group (the admins by default) the publisher's push and pull permissions.
    /// </summary>
    public static async Task GrantPublisherPermissions(HttpClient client, string group = AdminGroup)
    {
        // Read, change and write back: the group is fetched whole so that the PUT keeps all its
        // other settings.
        var model = (await client.Send(HttpMethod.Get, "user-group/" + group))!.AsObject();
        var permissions = model["fallbackPermissions"]!.AsArray();
        foreach (var permission in new[] { "uSync.UserPermission.Push", "uSync.UserPermission.Pull" })
            if (!permissions.Any(x => (string)x! == permission)) permissions.Add(permission);
        // The body goes back without its id; the group is named in the path.
        model.Remove("id");
        await client.Send(HttpMethod.Put, "user-group/" + group, model);
    }

    /// <summary>
    ///  a document type with a text property "title" and a media picker "image", allowed at root and below itself.
    /// </summary>
    public static async Task CreateDocumentType(HttpClient client, Guid key, string alias, params (string Alias, string DataType)[] properties)
    {
        // With no properties given, the type gets a "title" text string and an "image" media
        // picker.
        if (properties.Length == 0) properties = [("title", TextString), ("image", MediaPicker)];
        var group = Guid.NewGuid();
        // Every property goes into the one "Content" group made below, and its sort order is its
        // position in the list.
        object Property(string propertyAlias, string dataType, int sortOrder) => new
        {
            id = Guid.NewGuid(), container = new { id = group }, sortOrder, alias = propertyAlias, name = propertyAlias,
            dataType = new { id = dataType }, variesByCulture = false, variesBySegment = false,
            validation = new { mandatory = false }, appearance = new { labelOnTop = false },
        };

        await client.Send(HttpMethod.Post, "document-type", new
        {
            id = key, alias, name = alias, icon = "icon-document", allowedAsRoot = true, variesByCulture = false,
            variesBySegment = false, isElement = false, allowedInLibrary = false, allowedTemplates = Array.Empty<object>(),
            cleanup = new { preventCleanup = false }, allowedDocumentTypes = Array.Empty<object>(), compositions = Array.Empty<object>(),
            containers = new[] { new { id = group, name = "Content", type = "Group", sortOrder = 0 } },
            properties = properties.Select((x, i) => Property(x.Alias, x.DataType, i)),
        });

        var model = (await client.Send(HttpMethod.Get, "document-type/" + key))!.AsObject();
        // The allowed child list names the type's own key, so it is set by updating the type after
        // the POST has created it.
        model["allowedDocumentTypes"] = new JsonArray(new JsonObject { ["documentType"] = new JsonObject { ["id"] = key.ToString() }, ["sortOrder"] = 0 });
        model.Remove("id");
        await client.Send(HttpMethod.Put, "document-type/" + key, model);
    }

    /// <summary>
    ///  an image (a small png) in the media section; returns its key.
    /// </summary>
    public static async Task<Guid> CreateImage(HttpClient client, string name, byte[] png)
    {
        var file = Guid.NewGuid();
        // The temporary file gets its own id, and the media item below refers to the upload by
        // that id.
        using var form = new MultipartFormDataContent { { new StringContent(file.ToString()), "Id" }, { new ByteArrayContent(png), "File", name + ".png" } };
        var upload = await client.PostAsync(Api + "temporary-file", form);
        // The multipart upload goes through PostAsync because Send only sends JSON bodies.
        Assert.True(upload.IsSuccessStatusCode, await upload.Content.ReadAsStringAsync());

        var key = Guid.NewGuid();
        await client.Send(HttpMethod.Post, "media", new
        {
            id = key, mediaType = new { id = ImageType },
            values = new[] { new { alias = "umbracoFile", value = (object)new { temporaryFileId = file } } },
            variants = new[] { new { culture = (string?)null, segment = (string?)null, name } },
        });
        return key;
    }

    /// <summary>
    ///  a published document of the test type; returns its key.
    /// </summary>
    public static async Task<Guid> CreatePublishedDocument(HttpClient client, Guid documentType, string name, string title, Guid? parent = null, Guid? image = null, Guid? key = null)
    {
        // A caller may choose the key, for instance to make the same document on two sites.
        key ??= Guid.NewGuid();
        var values = new List<object> { new { alias = "title", value = (object)title } };
        if (image is not null)
            values.Add(new { alias = "image", value = (object)new[] { new { key = Guid.NewGuid(), mediaKey = image, mediaTypeAlias = "Image", crops = Array.Empty<object>() } } });

        await client.Send(HttpMethod.Post, "document", new
        {
            id = key, documentType = new { id = documentType }, template = (object?)null,
            parent = parent is null ? null : new { id = parent }, values,
            variants = new[] { new { culture = (string?)null, segment = (string?)null, name } },
        });
        // A null culture publishes the invariant document.
        await client.Send(HttpMethod.Put, $"document/{key}/publish", new { publishSchedules = new[] { new { culture = (string?)null } } });
        return key.Value;
    }

    /// <summary>
    ///  a dictionary item with an en-US translation; returns its key.
    /// </summary>
    public static async Task<Guid> CreateDictionaryItem(HttpClient client, string name, string translation, Guid? parent = null)
    {
        var key = Guid.NewGuid();
        // The translation is stored under en-US.
        await client.Send(HttpMethod.Post, "dictionary", new
        {
            id = key, name, parent = parent is null ? null : new { id = parent },
            translations = new[] { new { isoCode = "en-US", translation } },
        });
        return key;
    }

    public const string Password = "Password1234!";

    /// <summary>
    ///  a back-office user in one group, with the test password.
    /// </summary>
    public static async Task<Guid> CreateUser(HttpClient client, string email, string group)
    {
        var key = Guid.NewGuid();
        // The user is created without a password; the next call sets the shared test password.
        await client.Send(HttpMethod.Post, "user", new { kind = "Default", id = key, email, userName = email, name = email, userGroupIds = new[] { new { id = group } } });
        await client.Send(HttpMethod.Post, $"user/{key}/change-password", new { newPassword = Password });
        return key;
    }

    /// <summary>
    ///  a tiny red png.
    /// </summary>
    public static byte[] Png() => Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGP4z8AARwzEcQCukw/x0F8jngAAAABJRU5ErkJggg==");
}
