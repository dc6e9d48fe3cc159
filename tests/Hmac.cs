/*
 * Builds the hmacauth Authorization header that the receive API checks, and sends signed requests
 * with a new HttpClient. Sign joins the app id, the method, the lower-cased and URL-encoded URL,
 * the Unix-seconds timestamp, the nonce and the body length, then hashes this with HMAC-SHA256
 * keyed by the base64-decoded key. SendAsync adds a JSON body and calls Sign.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace uSync.Publisher.Tests;

/// <summary>
///  Signs receive API calls the way a sending site does (scheme hmacauth, AppId:signature:nonce:timestamp).
/// </summary>
public static class Hmac
{
    public const string AppId = "usync-publisher-dev";
    public const string AppKey = "3LrbncgAuJb2Sl/6DzY+kmln73gmBwusal0sTjvcIGb=";

    public static HttpRequestMessage Sign(HttpRequestMessage request, bool includeHost = true, long? timestamp = null, string? nonce = null, string appKey = AppKey)
    {
        // The whole URI is signed by default, or only path and query when includeHost is false.
        // The receiving side must build the same string.
        var url = includeHost ? request.RequestUri!.AbsoluteUri : request.RequestUri!.PathAndQuery;
        var time = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        nonce ??= Guid.NewGuid().ToString();
        // The length is the body's byte count, or 0 with no body. The .Result call blocks until
        // the body is read.
        var length = request.Content is null ? 0 : request.Content.ReadAsByteArrayAsync().Result.Length;

        var raw = $"{AppId}{request.Method.Method}{HttpUtility.UrlEncode(url.ToLowerInvariant())}{time}{nonce}{length}";
        using var hmac = new HMACSHA256(Convert.FromBase64String(appKey));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw)));

        request.Headers.Authorization = new AuthenticationHeaderValue("hmacauth", $"{AppId}:{signature}:{nonce}:{time}");
        return request;
    }

    public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string? json = null, bool includeHost = true, long? timestamp = null, string? nonce = null)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(method, url);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await client.SendAsync(Sign(request, includeHost, timestamp, nonce));
    }
}
