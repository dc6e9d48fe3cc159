/*
 * Calls a remote server through a client from GetHMACClient to browse its content and media.
 * Folder and entity lookups send a GET and deserialize the JSON reply. Status checks instead POST
 * the udis as JSON and pass the XML reply to BrowserService, which turns it into change entries.
 * Each call builds its URL with GetServerEndPoint and runs EnsureRemoteResponse before it reads
 * the body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using static Umbraco.Cms.Core.Constants;

namespace uSync.Publisher.Publishers;

/// <summary>
///  first level of the server-to-server comms  
/// </summary>
public abstract class SyncBrowsingPublisher : SyncPublisherBase, IBrowsingPublisher
{
    /// <summary>
    /// Turns the XML status reply in GetStatuses into change entries.
    /// </summary>
    protected SyncItemBrowserService BrowserService;

    public SyncBrowsingPublisher(
        SyncItemBrowserService browserService,
        ILoggerFactory loggerFactory,
        ILogger<SyncBrowsingPublisher> logger,
        SyncServerService serverService,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService)
        : base(syncPublishConfig, serverService, loggerFactory, logger)
    {
        BrowserService = browserService;
    }

    /// <summary>
    ///  gets a list of media folders on the remote server 
    /// </summary>
    public async Task<uSyncItemFolder> GetMediaFolders(Guid id, string target, int page = 1)
    {
        // Disposed when the method returns, so each call creates and releases its own client.
        using var client = GetHMACClient();

        // The page number is added as an extra query parameter with &; page 1 is used when the
        // caller leaves it out.
        var url = $"{GetServerEndPoint(target, $"{nameof(GetMediaFolders)}", id)}&page={page}";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);

        // Runs before the body is read, so the response is checked before it is deserialized.
        await response.EnsureRemoteResponse();

        var json = await response.Content.ReadAsStringAsync();
        _Logger.LogTrace("{id}: Returning Report", id);
        return JsonConvert.DeserializeObject<uSyncItemFolder>(json);
    }

    /// <summary>
    ///  gets a list of content folders on the remote server 
    /// </summary>
    public async Task<uSyncItemFolder> GetContentFolders(Guid id, string target, int page = 1)
    {
        using var client = GetHMACClient();

        // Same flow as the media folders call, but against the GetContentFolders endpoint.
        var url = $"{GetServerEndPoint(target, $"{nameof(GetContentFolders)}", id)}&page={page}";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);

        await response.EnsureRemoteResponse();

        var json = await response.Content.ReadAsStringAsync();
        _Logger.LogTrace("{id}: Returning Report", id);
        return JsonConvert.DeserializeObject<uSyncItemFolder>(json);
    }

    /// <summary>
    ///  gets the details for a view entity 
    /// </summary>
    public async Task<uSyncEntityView> GetContentEntity(Guid id, string target)
    {
        using var client = GetHMACClient();

        // A null endpoint becomes an empty string, which GetAsync then receives as the URL.
        var url = GetServerEndPoint(target, $"{nameof(GetContentEntity)}", id) ?? "";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);

        await response.EnsureRemoteResponse();

        var json = await response.Content.ReadAsStringAsync();
        _Logger.LogTrace("{id}: Returning Report", id);
        return JsonConvert.DeserializeObject<uSyncEntityView>(json);
    }

    /// <summary>
    ///  gets the details for a view entity 
    /// </summary>
    public async Task<uSyncEntityView> GetMediaEntity(Guid id, string target)
    {
        using var client = GetHMACClient();

        // Same null-to-empty fallback as the content entity lookup.
        var url = GetServerEndPoint(target, $"{nameof(GetMediaEntity)}", id) ?? "";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);

        await response.EnsureRemoteResponse();

        var json = await response.Content.ReadAsStringAsync();
        _Logger.LogTrace("{id}: Returning Report", id);
        return JsonConvert.DeserializeObject<uSyncEntityView>(json);
    }

    public async Task<IEnumerable<SyncBrowserItemChange>> GetStatuses(
        string entityType, IEnumerable<Udi> udis, string target)
    {
        using var client = GetHMACClient();

        // Document udis query GetContentItems; every other entity type goes to GetMediaItems, not
        // only media.
        var endpoint = entityType == UdiEntityType.Document ? "GetContentItems" : "GetMediaItems";

        var url = GetServerEndPoint(target, endpoint);

        // The udis are copied into the request object and serialized as JSON.
        var body = JsonConvert.SerializeObject(new BrowserCheckRequest { Udis = [.. udis] });

        // Sent as raw UTF-8 bytes, so the JSON content type has to be set by hand.
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));

        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var result = await client.PostAsync(url, content);

        await result.EnsureRemoteResponse();

        // The reply is parsed as XML rather than JSON; XElement.Parse throws if the body is not
        // well-formed XML.
        var xml = XElement.Parse(await result.Content.ReadAsStringAsync());

        return await BrowserService.GetChangesAsync(entityType, xml);
    }

}
