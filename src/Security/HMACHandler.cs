/*
 * Adds an HMAC-SHA256 signature to each outgoing publisher request, then passes the request on to
 * the inner handler. For each request it finds the server by URL or falls back to the default
 * server, and loads that server's app id and base64 key. It signs a string built from the app id,
 * HTTP method, encoded request address, Unix timestamp, a fresh nonce and the body length. The
 * token goes into an hmacauth Authorization header, and then the optional shared secret, user
 * agent and custom headers from config are added. To check the token, a verifier has to rebuild
 * the same string, so the address form chosen in GetRequestUrl matters.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Microsoft.Extensions.Logging;

using uSync.Publisher.Configuration;
using uSync.Publisher.Services;

namespace uSync.Publisher.Security;
internal class HMACHandler : DelegatingHandler
{
    private readonly SyncServerService _serverService;
    private readonly ILogger<HMACHandler> _logger;
    private readonly SyncPublishConfigService _configService;

    public HMACHandler(SyncPublishConfigService configService, SyncServerService serverService, ILogger<HMACHandler> logger)
    {
        _configService = configService;
        _logger = logger;
        _serverService = serverService;
    }

    /// <summary>
    /// The server is matched on the full request address; if none matches, the default server's
    /// keys are used.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // find which server this request is going too 
        var server = _serverService.GetServerByUrl(request.RequestUri?.AbsoluteUri, false)
            ?? _serverService.GetDefaultServer();

        // grab the key / values for this serverr. 
        var appId = _configService.GetAppId(server.Alias);
        var appKey = _configService.GetAppKey(server.Alias);

        // Missing keys stop the request here with an ArgumentException, before anything is sent.
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
        {
            throw new ArgumentException($"Server {server.Alias} doesn't have an AppId or AppKey value set");
        }

        // Stays zero for requests with no body, such as the GET status and browse calls.
        long contentLength = 0;

        // we use a different URL because of the local server url might be different to the 
        // url used to calculate the auth token. 
        var requestUrl = GetRequestUrl(server.BaseUrl, request.RequestUri)
            ?? throw new ArgumentException("Unable to determine base url for request");

        // The address is URL-encoded after GetRequestUrl has lowercased it, so the signed form is
        // lowercase and encoded.
        string requestUri = HttpUtility.UrlEncode(requestUrl);
        string requestMethod = request.Method.Method;
        // A timestamp in whole Unix seconds and a new nonce for each request mean two identical
        // requests still get different signatures.
        long timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string nonce = Guid.NewGuid().ToString();

        if (request.Content != null)
        {
            // Only the byte count is signed, not the body itself; e.g. a 1024-byte JSON body puts
            // 1024 at the end of the raw string.
            var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogTrace("Request Content {Length} Bytes", bytes.Length);
            contentLength = bytes.Length;
        }

        // raw stuff
        string signatureRaw = string.Format("{0}{1}{2}{3}{4}{5}", appId, requestMethod, requestUri, timeStamp, nonce, contentLength);


        _logger.LogTrace("Raw: {signatureRaw}", signatureRaw);
        // The key must be valid base64, such as the 32-byte key from GenerateAppKeyPair; otherwise
        // FormatException is thrown.
        var secretKeyBytes = Convert.FromBase64String(appKey);

        byte[] signatureBytes = Encoding.UTF8.GetBytes(signatureRaw);

        using (var hmac = new HMACSHA256(secretKeyBytes))
        {
            var requestSignatureBytes = hmac.ComputeHash(signatureBytes);
            var requestSignatureBase64String = Convert.ToBase64String(requestSignatureBytes);

            _logger.LogTrace("Outgoing Signature: {requestSignature}", requestSignatureBase64String);

            // The header value is appId:signature:nonce:timestamp under the hmacauth scheme; the
            // method, address and length are not sent and must be rebuilt from the request itself.
            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "hmacauth",
                    string.Format(
                        "{0}:{1}:{2}:{3}",
                        appId,
                        requestSignatureBase64String,
                        nonce,
                        timeStamp));
        }

        // These run after signing, so the extra headers are not part of the signature.
        AddSharedSecretHeaders(request);
        AddCustomUserAgentString(request);
        AddCustomHeaderStrings(request);

        return await base.SendAsync(request, cancellationToken);
    }

    private void AddSharedSecretHeaders(HttpRequestMessage request)
    {
        var basicAuth = _configService.BasicAuthSettings;
        if (basicAuth is not null && basicAuth.Enabled)
        {
            string name = basicAuth.SharedSecret.HeaderName;
            string value = basicAuth.SharedSecret.Value;
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
            {
                // A header that already has this name is left as it is.
                if (!request.Headers.Contains(name))
                {
                    request.Headers.Add(name, value);
                }
            }
        }
    }

    private void AddCustomUserAgentString(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(_configService.Options.UserAgentString))
        {
            // Headers.Add validates the value, so a string that is not a valid User-Agent value
            // throws here.
            request.Headers.Add(Microsoft.Net.Http.Headers.HeaderNames.UserAgent,
                _configService.Options.UserAgentString);

        }
    }

    private void AddCustomHeaderStrings(HttpRequestMessage request)
    {
        if (_configService.Options.RequestHeaders is not null && _configService.Options.RequestHeaders.Count > 0)
        {
            foreach (var item in _configService.Options.RequestHeaders)
            {
                // Each configured header is added with Add, which also validates its name and
                // value.
                request.Headers.Add(item.Key, item.Value);
            }
        }
    }

    private string GetRequestUrl(string baseUrl, Uri RequestUrl)
    {
        // With IncludeHost off, only the lowercased path and query are signed, e.g.
        // /usyncreceive/usyncreceiveapi/enabled.
        if (!_configService.Options.IncludeHost)
            return RequestUrl?.PathAndQuery.ToLowerInvariant();

        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            // if we have a base url for this server (its different to request url)
            _logger.LogTrace("Replacing base URL for request {Url}", baseUrl);
            // A configured base URL replaces the scheme and host of the request and keeps its path
            // and query.
            var fixedURL = new Uri(new Uri(baseUrl), RequestUrl?.PathAndQuery);
            return fixedURL.AbsoluteUri.ToLowerInvariant();
        }

        // With no base URL, the full lowercased request address is signed.
        return RequestUrl?.AbsoluteUri.ToLowerInvariant();
    }
}
