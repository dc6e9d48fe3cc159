/*
 * Sends Publisher requests to remote servers as camel-cased JSON and interprets what comes back.
 * Both PostOptionsAsync overloads serialize with one shared options object and pass the text to
 * PostJsonOptionsAsync, which posts it and turns cancellations into exceptions that name the URL.
 * Callers then use EnsureRemoteResponse to raise a SyncRemoteException on a failure status, and
 * GetRequestResult or GetListResponse to read the body. EnsureMultiPartRequest checks incoming
 * upload requests before they are parsed.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Http;

using uSync.Core.Extensions;
using uSync.Expansions.Core.Errors;
using uSync.Expansions.Core.Uploads;
using uSync.Publisher.Models;

using Umbraco.Cms.Infrastructure.Serialization;
using Umbraco.Extensions;

namespace uSync.Publisher.Extensions;
internal static class HttpClientExtensions
{

    /// <summary>
    /// One options instance is shared by every serialization here, so both overloads produce the
    /// same wire format.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    static HttpClientExtensions()
    {
        // Enums travel as their names rather than numbers; the static constructor adds these
        // converters before any member of the class is first used.
        jsonOptions.Converters.Add(new JsonStringEnumConverter());
        jsonOptions.Converters.Add(new JsonUdiConverter());
        jsonOptions.Converters.Add(new JsonUdiRangeConverter());
        jsonOptions.Converters.Add(new JsonObjectConverter());
    }

    internal static async Task<HttpResponseMessage> PostOptionsAsync<TList>(this HttpClient client, string url, PublisherActionListRequest<TList> request)
    {
        var json = JsonSerializer.Serialize(request, jsonOptions);
        return await client.PostJsonOptionsAsync(url, json);
    }

    internal static async Task<HttpResponseMessage> PostOptionsAsync(this HttpClient client, string url, PublisherActionRequest request)
    {
        var json = JsonSerializer.Serialize(request, jsonOptions);
        return await client.PostJsonOptionsAsync(url, json);
    }

    /// <summary>
    ///  Post JSON request and JSON response to a remote uSync API
    /// </summary>
    private static async Task<HttpResponseMessage> PostJsonOptionsAsync(this HttpClient client, string url, string json)
    {
        var cancellationSource = new CancellationTokenSource();
        var timer = Stopwatch.StartNew();
        // The body goes out as UTF-8 bytes, with the JSON content type set by hand.
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        try
        {
            return await client.PostAsync(url, content);
        }
        catch (TaskCanceledException ex)
        {
            // A cancellation carrying this method's own token is reported as a cancellation; any
            // other is treated as a timeout, which is how HttpClient reports its Timeout elapsing,
            // and the stopwatch reading goes into the message.
            if (ex.CancellationToken == cancellationSource.Token)
            {
                throw new Exception("Request was cancelled " + url, ex);
            }
            else
            {
                throw new TimeoutException($"{url} timed out to after {timer.ElapsedMilliseconds}ms", ex);
            }
        }
        finally
        {
            timer.Stop();
        }
    }

    /// <summary>
    ///  work out if a request actually worked, or if the called throw 
    ///  an error (which we need to catch because it makes us think the
    ///  connection failed )
    /// </summary>
    public static async Task<SyncPublishResponse> GetRequestResult(this HttpResponseMessage response)
    {
        var resultString = await response.Content.ReadAsStringAsync();
        return resultString.DeserializeJson<SyncPublishResponse>();
    }

    public static async Task<IEnumerable<TObject>> GetListResponse<TObject>(this HttpResponseMessage response)
    {
        var resultString = await response.Content.ReadAsStringAsync();
        // A body that deserializes to null becomes an empty sequence, so callers can enumerate the
        // result without a null check.
        return resultString.DeserializeJson<IEnumerable<TObject>>() ?? [];
    }

    internal static async Task EnsureRemoteResponse(this HttpResponseMessage response)
    {
        // A success status returns at once, without reading the body.
        if (response.IsSuccessStatusCode) return;

        var path = response.RequestMessage?.RequestUri?.PathAndQuery;

        var body = await response.Content.ReadAsStringAsync();

        // A JSON body with a non-null "message" property is treated as a structured error, and its
        // message, any "exceptionMessage" and the request path go into the exception; e.g.
        // {"message":"Not allowed"} gives "Not allowed" with an empty exception message.
        if (body.DetectIsJson() == true && body.TryDeserialize<JsonObject>(out JsonObject problem) == true && problem != null && problem.TryGetPropertyValue("message", out JsonNode? message) && message != null)
        {
            var exceptionMessage = string.Empty;
            if (problem.TryGetPropertyValue("exceptionMessage", out JsonNode? json) && json != null)
            {
                exceptionMessage = json.ToString();
            }

            throw new SyncRemoteException(message.ToString(), exceptionMessage ?? string.Empty, path ?? "(no url)", response.StatusCode);
        }

        // Any other body, whether JSON without "message" or plain text, is passed whole as the
        // detail under the generic "Remote Error" message.
        throw new SyncRemoteException("Remote Error", body, path ?? "(no url)", response.StatusCode);
    }

    /// <summary>
    ///  Is the actual request a multipart request (provides a better error message if not.
    /// </summary>
    public static void EnsureMultiPartRequest(this HttpRequest request)
    {
        // A missing content type fails the same way as a non-multipart one, raising
        // NotSupportedException before any parsing.
        if (request.ContentType == null || !MultipartRequestHelper.IsMultipartContentType(request.ContentType))
        {
            throw new NotSupportedException("Not multipart content");
        }
    }
}
