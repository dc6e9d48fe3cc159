/*
 * Authenticates server-to-server calls from an Authorization header of the form "hmacauth
 * appId:signature:nonce:timestamp". HandleAuthenticateAsync runs IsValidRequest, which parses the
 * header, matches the AppId against configuration, rejects stale timestamps and reused nonces,
 * then has CheckSignature recompute an HMAC-SHA256 over a string that AuthHelpers builds from the
 * request. The key is the base64-decoded configured AppKey. A matching signature stores its nonce
 * in the shared IMemoryCache until the timestamp leaves the drift window. If the first signature
 * check fails and the host option is not forced, the URL is rebuilt with host inclusion flipped
 * and checked once more.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using uSync.Publisher.Configuration;

using static Umbraco.Cms.Core.Constants.HttpContext;

namespace uSync.Publisher.Security;

/// <summary>
/// Holds the four colon-separated header values; Timestamp is in Unix seconds.
/// </summary>
public class AuthParameters
{
    public required string AppId { get; set; }

    public required string Signature { get; set; }

    public required string Nonce { get; set; }

    public long Timestamp { get; set; }
}

/// <summary>
/// IncludeHost decides whether the signed URL carries scheme and host or only the path; the
/// constructor value replaces the false initializer.
/// </summary>
internal class PublisherAuthOptions
{
    public PublisherAuthOptions(bool includeHost)
    {
        IncludeHost = includeHost;
    }

    public bool IncludeHost { get; set; } = false;
}


internal static class AuthHelpers
{

    /// <summary>
    /// Both ends must build this exact string, because the parts are joined with no separators.
    /// Example: AppId "a", POST, URL "/x", timestamp 100, nonce "n" and no body give
    /// "aPOST%2fx100n0", since UrlEncode turns "/" into "%2f" and a null ContentLength counts as 0.
    /// </summary>
    public static byte[] GenerateToken(HttpRequest request, AuthParameters parameters, string requestUrl)
    {
        var requestData = string.Format(
            "{0}{1}{2}{3}{4}{5}",
            parameters.AppId,
            request.Method,
            System.Web.HttpUtility.UrlEncode(requestUrl),
            parameters.Timestamp,
            parameters.Nonce,
            request.ContentLength ?? 0);

        return Encoding.UTF8.GetBytes(requestData);
    }


    public static string GetRequestUrl(HttpRequest request, PublisherAuthOptions options)
    {
        var path = request.Path.Value?.TrimEnd('/') ?? string.Empty;

        var requestUrl = options.IncludeHost
            ? $"{request.Scheme}://{request.Host.Value}{path}"
            : path;

        if (request.QueryString.HasValue)
        {
            requestUrl += request.QueryString.Value;
        }

        return requestUrl.ToLower();
    }

}

/// <summary>
/// AllowedDateDrift, five minutes by default, sets both the oldest accepted timestamp and how long
/// a used nonce stays cached.
/// </summary>
public class HMACAuthenticationOptions : AuthenticationSchemeOptions
{
    public new string? Scheme => DefaultScheme;
    public const string DefaultScheme = "hmacauth";

    public Func<string, string[]>? GetRolesForId { get; set; }

    public TimeSpan AllowedDateDrift { get; set; } = TimeSpan.FromMinutes(5);


}

/// <summary>
/// Depends on SyncPublishConfigService for the expected AppId, AppKey and host options, and on the
/// memory cache for nonces already seen.
/// </summary>
internal class HMACAuthenticationHandler : AuthenticationHandler<HMACAuthenticationOptions>
{
    private const string s_authorizationHeader = "Authorization";
    private readonly ILogger<HMACAuthenticationHandler> _logger;
    private readonly SyncPublishConfigService _publishConfig;
    private readonly IMemoryCache _memoryCache;

    public HMACAuthenticationHandler(
        SyncPublishConfigService publishConfigService,
        IOptionsMonitor<HMACAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IMemoryCache memoryCache
        )
        : base(options, logger, encoder)
    {
        _publishConfig = publishConfigService;
        _logger = logger.CreateLogger<HMACAuthenticationHandler>();
        _memoryCache = memoryCache;
    }

    /// <summary>
    /// Every failed check in IsValidRequest ends in the same Fail result, so the reason is not
    /// reported to the caller.
    /// </summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (await IsValidRequest())
        {
            // dummy principal
            return AuthenticateResult.Success(
                new AuthenticationTicket(
                    new ClaimsPrincipal(new ClaimsIdentity([
                        new Claim(ClaimTypes.Name, "remote"),
                ], Scheme.Name)),
                Scheme.Name));

        }

        return AuthenticateResult.Fail(new AccessViolationException("Not valid"));
    }

    private async Task<bool> IsValidRequest()
    {
        // If the Authorization header has two or more values, SingleOrDefault throws rather than
        // returning false.
        string? authHeader = Request.Headers[s_authorizationHeader].SingleOrDefault();
        if (authHeader == null)
        {
            return false;
        }

        // Splits only at the first space, so "hmacauth a:b:c:100" gives the scheme and the whole
        // colon-separated remainder.
        var authHeaderVals = authHeader.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (authHeaderVals.Length != 2)
        {
            return false; // No scheme/token
        }

        // The comparison is ordinal and case-sensitive, so "HMACAuth" is rejected.
        if (authHeaderVals[0].Equals(HMACAuthenticationOptions.DefaultScheme) == false)
        {
            return false; // Not HMAC
        }

        AuthParameters? parameters = GetAuthHeaderParameters(authHeaderVals[1]);
        if (parameters == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parameters.AppId))
        {
            return false;
        }

        // Only the single AppId from configuration is accepted, compared ordinally.
        if (string.Equals(_publishConfig.Options.AppId, parameters.AppId) == false)
        {
            return false; // Not known
        }

        // Example: with the 300-second drift, a timestamp 301 seconds before the server's UTC now
        // fails, and one 299 seconds old passes.
        var epoch = DateTimeOffset.FromUnixTimeSeconds(parameters.Timestamp);
        var timeSinceEpoch = TimeProvider.GetUtcNow() - epoch;
        if (timeSinceEpoch.TotalSeconds > Options.AllowedDateDrift.TotalSeconds)
        {
            return false; // To old / Clock skew?
        }

        // The nonce check runs before any hashing, so a request that reuses a nonce is rejected
        // even when its signature is valid.
        if (_memoryCache.TryGetValue(parameters.Nonce, out _))
        {
            return false; // We have already seen this Nonce in a request
        }

        // An empty AppKey rejects every request; a value that is not base64 makes FromBase64String
        // throw a FormatException.
        var token = _publishConfig.Options.AppKey;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        byte[]? secretBytes = Convert.FromBase64String(token);

        // The first attempt uses the configured host mode.
        var checkOptions = new PublisherAuthOptions(_publishConfig.Options.IncludeHost);
        if (CheckSignature(Request, parameters, secretBytes, checkOptions))
            return true;

        // Without ForceHostOption, a caller that signed the URL with or without the host is
        // accepted either way.
        if (!_publishConfig.Options.ForceHostOption)
        {
            // flip the host, and check again 
            checkOptions.IncludeHost = !checkOptions.IncludeHost;
            return CheckSignature(Request, parameters, secretBytes, checkOptions);
        }

        return await Task.FromResult(false);
    }

    private bool CheckSignature(HttpRequest request,
        AuthParameters parameters, byte[] secretBytes, PublisherAuthOptions options)
    {
        // The URL and token are rebuilt on each attempt, because the host choice changes the URL.
        string requestUrl = AuthHelpers.GetRequestUrl(request, options);
        var requestToken = AuthHelpers.GenerateToken(request, parameters, requestUrl);

        using var sha256 = new System.Security.Cryptography.HMACSHA256(secretBytes);
        // The signature is compared ordinally as base64 text against the recomputed hash.
        var reformedToken64 = Convert.ToBase64String(sha256.ComputeHash(requestToken));

        // The nonce is cached only after a signature match, so failed attempts do not use it up.
        // Example: timestamp 100 with the 300-second drift expires the entry at Unix second 400.
        if (parameters.Signature.Equals(reformedToken64, StringComparison.Ordinal) == false)
        {
            _logger.LogTrace("Fail: Token doesn't match [{Url}]", requestUrl);
            return false; // Hash don't match
        }
        else
        {
            // Add Nonce to cache to prevent replay attacks (for as long as its timestamp is accepted)
            _memoryCache.Set(parameters.Nonce, parameters.Timestamp, DateTimeOffset.FromUnixTimeSeconds(parameters.Timestamp).Add(Options.AllowedDateDrift));
            _logger.LogTrace("Success: Incoming Token verified [{RequestUri}]", requestUrl);
        }

        return true;
    }

    /// <summary>
    /// Expects exactly appId:signature:nonce:timestamp; any extra colon in a value changes the
    /// count and returns null.
    /// </summary>
    private AuthParameters? GetAuthHeaderParameters(string authHeader)
    {
        var parametersVals = authHeader.Split(':');
        if (parametersVals.Length != 4)
        {
            _logger.LogDebug("Auth parameters doesn't return 4 things, {authHeader} {count}", authHeader, parametersVals.Length);
            return null;
        }

        // Keeping the timestamp inside DateTimeOffset's range stops FromUnixTimeSeconds from
        // throwing ArgumentOutOfRangeException in the age check and in the cache expiry.
        if (!long.TryParse(parametersVals[3], out var timestamp)
            || timestamp < DateTimeOffset.MinValue.ToUnixTimeSeconds() || timestamp > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            return null; // not a unix time
        }

        return new AuthParameters
        {
            AppId = parametersVals[0],
            Signature = parametersVals[1],
            Nonce = parametersVals[2],
            Timestamp = timestamp
        };
    }
}
