/*
 * Adds remote browsing to the HTTP publisher base. It asks the target server for folder listings,
 * single entity views and item statuses, and returns the replies as models. Each call opens a
 * fresh HMAC-signed client, builds the receive API address from the server alias, checks the reply
 * with EnsureRemoteResponse and then reads the body. GetFolder and GetEntityView pick the media or
 * content call from the entity type string. GetStatuses posts the UDIs and hands the XML reply to
 * the item browser service, which works out the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Constants = Umbraco.Cms.Core.Constants;

using uSync.Core.Extensions;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  Browsable publisher has extra methods for viewing remote 
///  folders etc. (GetFolder, GetEntityView)
/// </summary>
/// <remarks>
///  Not all publishers are browsable, either things like the database publisher 
///  we can't view the database externally, or in the case of the background publishers
///  they are using queues to push / sync items so just send the batches. 
/// </remarks>
public abstract class SyncBrowsablePublisherBase(
    SyncPublishConfigService syncPublishConfig,
    SyncServerService serverService,
    ILoggerFactory loggerFactory,
    ILogger<SyncPublisherBase> logger,
    SyncItemBrowserService browserService)
        : SyncPublisherBase(syncPublishConfig, serverService, loggerFactory, logger), IBrowsingPublisher
{
    private readonly SyncItemBrowserService _browserService = browserService;

    /// <summary>
    /// Only the strings media and document are accepted; anything else throws before any request is
    /// made.
    /// </summary>
    public async Task<uSyncItemFolder> GetFolder(string target, Guid id, string entityType, int page)
    {
        return entityType switch
        {
            "media" => await GetMediaFolders(id, target, page),
            "document" => await GetContentFolders(id, target, page),
            _ => throw new InvalidOperationException("Invalid entity type"),
        };
    }

    public async Task<uSyncEntityView> GetEntityView(string target, Guid id, string entityType)
    {
        return entityType switch
        {
            "media" => await GetMediaEntity(id, target),
            "document" => await GetContentEntity(id, target),
            _ => throw new InvalidOperationException("Invalid entity type"),
        };
    }

    public async Task<uSyncItemFolder> GetMediaFolders(Guid id, string target, int page = 1)
    {
        using var client = GetHMACClient();

        // The id overload already adds ?id=, so the page is joined with &; e.g. page 2 gives
        // {url}/uSyncReceive/uSyncReceiveApi/GetMediaFolders?id={id}&page=2.
        var url = $"{GetServerEndPoint(target, "GetMediaFolders", id)}&page={page}";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);
        // The reply is checked here, before its body is read or parsed.
        await response.EnsureRemoteResponse();

        var responseJson = await response.Content.ReadAsStringAsync();

        _Logger.LogTrace("{id}: Returning Report", id);

        return responseJson.DeserializeJson<uSyncItemFolder>();
    }

    public async Task<uSyncItemFolder> GetContentFolders(Guid id, string target, int page = 1)
    {
        using var client = GetHMACClient();

        var url = $"{GetServerEndPoint(target, "GetContentFolders", id)}&page={page}";

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);
        await response.EnsureRemoteResponse();

        var responseJson = await response.Content.ReadAsStringAsync();

        _Logger.LogTrace("{id}: Returning Report", id);

        return responseJson.DeserializeJson<uSyncItemFolder>();
    }

    public async Task<uSyncEntityView> GetContentEntity(Guid id, string target)
    {
        using var client = GetHMACClient();

        // GetServerEndPoint throws for an unknown alias, so no request is sent without a known
        // server.
        var url = GetServerEndPoint(target, "GetContentEntity", id) ?? string.Empty;

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);
        await response.EnsureRemoteResponse();

        var responseJson = await response.Content.ReadAsStringAsync();

        _Logger.LogTrace("{id}: Returning Report", id);

        // If the body deserialises to null, an empty view is returned instead.
        return responseJson.DeserializeJson<uSyncEntityView>() ?? new uSyncEntityView();
    }

    public async Task<uSyncEntityView> GetMediaEntity(Guid id, string target)
    {
        using var client = GetHMACClient();

        var url = GetServerEndPoint(target, "GetMediaEntity", id) ?? string.Empty;

        _Logger.LogTrace("{id}: Requesting Report from {url}", id, url);

        var response = await client.GetAsync(url);
        await response.EnsureRemoteResponse();

        var responseJson = await response.Content.ReadAsStringAsync();

        _Logger.LogTrace("{id}: Returning Report", id);

        return responseJson.DeserializeJson<uSyncEntityView>() ?? new uSyncEntityView();
    }

    public async Task<IEnumerable<SyncBrowserItemChange>> GetStatuses(string entityType, IEnumerable<Udi> udis, string target)
    {
        using var client = GetHMACClient();
        // Any entity type other than the document type is sent to the media endpoint.
        var endpoint = entityType == Constants.UdiEntityType.Document
            ? "GetContentItems"
            : "GetMediaItems";

        var url = GetServerEndPoint(target, endpoint);

        // The UDIs are copied into a BrowserCheckRequest and sent below as a UTF-8 JSON body with
        // an application/json content type.
        var json = new BrowserCheckRequest
        {
            Udis = [.. udis],
        }.SerializeJsonString(true);

        var content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        var response = await client.PostAsync(url, content);
        await response.EnsureRemoteResponse();

        // The reply is read as XML, not JSON; XElement.Parse throws if the body is not well-formed
        // XML.
        var xml = XElement.Parse(await response.Content.ReadAsStringAsync());

        // The change sequence is materialised before it is returned, so callers get a finished
        // collection.
        return [.. await _browserService.GetChangesAsync(entityType, xml)];
    }
}
