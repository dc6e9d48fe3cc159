/*
 * Holds the HTTP plumbing the publishers share: server lookup by alias, building receive API
 * addresses, creating HMAC-signed clients, and the status, clean and settings calls. A status
 * check resolves the alias to a URL, calls the Enabled endpoint, and turns the number it returns,
 * or the HTTP error, into a SyncServerStatus. IsEnabled then compares that status against Ready.
 * The config and server services are kept for subclasses and for the HMAC handler, which is built
 * fresh for each client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Jumoo.Processing.Core.Json;

using Microsoft.Extensions.Logging;

using uSync.Publisher.Configuration;
using uSync.Publisher.Controllers.Settings.Models;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Security;
using uSync.Publisher.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  A base class for the publishers 
/// </summary>
public abstract class SyncPublisherBase(
    SyncPublishConfigService syncPublishConfig,
    SyncServerService serverService,
    ILoggerFactory loggerFactory,
    ILogger<SyncPublisherBase> logger)
{
    protected readonly SyncPublishConfigService _SyncPublishConfig = syncPublishConfig;
    protected readonly SyncServerService _ServerService = serverService;
    protected readonly ILoggerFactory _LoggerFactory = loggerFactory;
    protected readonly ILogger<SyncPublisherBase> _Logger = logger;

    /// <summary>
    ///  Check to see if the publisher is ready to publish 
    /// </summary>
    public virtual async Task<bool> IsEnabled(string target)
    {
        var status = await GetServerStatus(target);
        // Relies on the order of the SyncServerStatus values: a status at or above Ready counts as
        // enabled.
        return status >= SyncServerStatus.Ready;
    }

    /// <summary>
    ///  Ping a server based on its server alias
    /// </summary>
    public virtual async Task<SyncServerStatus> GetServerStatus(string serverAlias)
    {
        // An unknown alias throws here rather than being reported as a status.
        var server = _ServerService.GetServer(serverAlias)
            ?? throw new KeyNotFoundException("serverAlias");

        return await GetServerStatusByUrl(server.Url);
    }

    /// <summary>
    ///  Get the status of a publisher 
    /// </summary>
    public virtual async Task<SyncServerStatus> GetServerStatusByUrl(string serverUrl)
    {
        // The address is built outside the try, so every log message in the catch blocks can use
        // it.
        var url = GetEndPointByUrl(serverUrl, "Enabled");

        try
        {
            using var client = GetHMACClient();

            var response = await client.GetAsync(url);
            // The body is read before the status is checked, so it can be logged on failure too.
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Version match - could be -2, -1, 2
                if (int.TryParse(content, out var value))
                {
                    // Maps the returned number: -2 is unlicensed, -1 disabled and 2 success; any
                    // other number, such as 1 or 3, is treated as an API mismatch.
                    return value switch
                    {
                        -2 => SyncServerStatus.Unlicenced,
                        -1 => SyncServerStatus.Disabled,
                        2 => SyncServerStatus.Success,
                        _ => SyncServerStatus.ApiMismatch
                    };
                }

                // A successful reply whose body is not an integer gives InvalidResponse.
                _Logger.LogWarning("Unable to calculate version {result} [{url}]", content, url);

                // not sure what we are responding to. 
                return SyncServerStatus.InvalidResponse;

            }
            else
            {
                _Logger.LogWarning("Connection error: {StatusCode} - {result} [{url}]", response.StatusCode, content, url);
                // Only 401, 500 and 404 get their own status; e.g. a 403 or 502 becomes Unknown.
                return response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => SyncServerStatus.Unauthorized,
                    HttpStatusCode.InternalServerError => SyncServerStatus.ServerError,
                    HttpStatusCode.NotFound => SyncServerStatus.NotFound,
                    _ => SyncServerStatus.Unknown,
                };
                
            }
        }
        catch(HttpRequestException htex)
        {
            // Connection failures surface as HttpRequestException and count as Unreachable; the
            // inner exception's message is logged when there is one.
            _Logger.LogWarning(htex, "Error contacting {url} : {message}", url, htex.InnerException?.Message ?? "Unknown Error" );
            return SyncServerStatus.Unreachable;
        }
        catch(InvalidOperationException invex)
        {
            // HttpClient raises InvalidOperationException for a request address it cannot use, so
            // that case is also treated as Unreachable.
            _Logger.LogWarning(invex, "Invalid {url} : {message}", url, invex.ToString());
            return SyncServerStatus.Unreachable;
        }
        catch (Exception ex)
        {
            // Any other exception raised inside the request gives Unknown instead of being thrown.
            _Logger.LogWarning(ex, "Exception contacting {url} : {message}", url, ex.Message);
            return SyncServerStatus.Unknown;
        }
    }

    /// <summary>
    ///  Clean a publishers cache
    /// </summary>
    public virtual async Task<bool> Clean(Guid id, string server)
    {
        // All failures, including an unknown alias, are logged and returned as false, so callers
        // see only success or failure.
        try
        {
            using var client = GetHMACClient();

            var url = GetServerEndPoint(server, "Clean");
            // Posts a PublisherActionRequest built from the id alone.
            var response = await client.PostOptionsAsync(url, new PublisherActionRequest(id));
            await response.EnsureRemoteResponse();

            return true;
        }
        catch (Exception ex)
        {
            _Logger.LogWarning(ex, "Unable to clean {id} on {server} : {message}", id, server, ex.Message);
            return false;
        }
    }

    public async Task<SyncSettingsRequestModel> GetSettings(string serverUrl)
    {
        using var client = GetHMACClient();

        // Uses the setup API path, not the receive API path that GetEndPointByUrl builds.
        var url = serverUrl + "/uSyncReceive/uSyncPublishSetupApi/GetSettings";

        _Logger.LogInformation("Requesting Servers from {url}", url);

        var response = await client.GetAsync(url);

        // A non-success status throws here through EnsureSuccessStatusCode, and a body that
        // deserialises to null gives empty settings.
        response.EnsureSuccessStatusCode();

        return (await response.Content.ReadAsStringAsync()).DeserializeJson<SyncSettingsRequestModel>()
            ?? new SyncSettingsRequestModel();
    }

    /// <summary>
    ///  Get an instance of the HTTPClient with the HMAC Handler. 
    /// </summary>
    /// <returns></returns>
    protected HttpClient GetHMACClient()
    {
        // A new handler and client are made for each call, and callers dispose the client with
        // using.
        var hmacHandler = new HMACHandler(_SyncPublishConfig, _ServerService, _LoggerFactory.CreateLogger<HMACHandler>());
        var client = HttpClientFactory.Create(hmacHandler);
        // RequestTimeout is read as seconds; e.g. 60 gives a one minute limit for each request.
        client.Timeout = TimeSpan.FromSeconds(_SyncPublishConfig.Options.RequestTimeout);

        return client;
    }

    protected string GetServerEndPoint(string alias, string method)
    {
        var server = _ServerService.GetServer(alias)
            ?? throw new KeyNotFoundException($"No server with alias {alias}");

        return GetEndPointByUrl(server.Url, method);
    }

    /// <summary>
    /// Appends the id as a query string, e.g.
    /// {url}/uSyncReceive/uSyncReceiveApi/GetContentEntity?id={id}.
    /// </summary>
    protected string GetServerEndPoint(string alias, string method, Guid id)
        => $"{GetServerEndPoint(alias, method)}?id={id}";

    /// <summary>
    /// Trims whitespace from both parts and joins them with the fixed receive API path.
    /// </summary>
    protected static string GetEndPointByUrl(string url, string method)
        => url.Trim() + "/uSyncReceive/uSyncReceiveApi/" + method.Trim();

    protected static string GetEndPointByUrl(string url, string method, Guid id)
        => $"{GetEndPointByUrl(url, method)}?id={id}";
}
