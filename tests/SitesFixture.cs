using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

using uSync.Publisher.Configuration;

using Xunit;

namespace uSync.Publisher.Tests;

/// <summary>
///  Starts the two sites (local and remote) from the README's start script, each with fresh data,
///  and gives back-office clients for them.
/// </summary>
public sealed class SitesFixture : IAsyncLifetime
{
    /// <summary>
    /// The start script is given this port, and the URLs below and the status poll use it, so each
    /// site must get a port no other process holds.
    /// </summary>
    public const int LocalPort = 5201;
    public const int RemotePort = 5202;

    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding uSync.Publisher.sln;
    /// every data, script and log path hangs off it.
    /// </summary>
    public static readonly string Root = FindRoot();

    private readonly List<System.Diagnostics.Process> _processes = [];

    public string LocalUrl => $"http://127.0.0.1:{LocalPort}";
    public string RemoteUrl => $"http://127.0.0.1:{RemotePort}";

    /// <summary>
    ///  the remote's receive API (HMAC-signed calls).
    /// </summary>
    public string RemoteReceive => RemoteUrl + "/umbraco/uSyncReceive";

    /// <summary>
    ///  a back-office client for the local site (logged in as the admin user).
    /// </summary>
    public HttpClient Local { get; private set; } = null!;

    /// <summary>
    ///  a back-office client for the remote site.
    /// </summary>
    public HttpClient Remote { get; private set; } = null!;

    /// <summary>
    ///  a third copy of the site, run in the test process, with the remote as its server "remote".
    /// </summary>
    public InProcessSite InProcess { get; } = new();

    /// <summary>
    ///  the document type made alike on both sites (title and image properties).
    /// </summary>
    public static readonly Guid PageType = Guid.Parse("aaaaaaaa-1111-4000-8000-000000000001");

    public async Task InitializeAsync()
    {
        // Both sites start in parallel, and each task returns only once its site reports Run, so
        // logging in below never meets a site that is still booting.
        await Task.WhenAll(
            // the server "wrongkey" signs its calls with a key that no site knows; the local site's clock is ahead of UTC.
            StartSite(LocalPort, "test-local", "uSync__Publisher__Servers__wrongkey__AppKey=" + Convert.ToBase64String(new byte[32]),
                "uSync__Publisher__Settings__CleanReports=false", "TZ=Asia/Tokyo"),
            StartSite(RemotePort, "test-remote", "uSync__Publisher__Settings__IncomingEnabled=true"));

        Local = await LoginAsync(LocalUrl);
        Remote = await LoginAsync(RemoteUrl);

        // one document type alike on both sites, the admins may push and pull, the remote is a server here.
        await SiteContent.CreateDocumentType(Local, PageType, "testPage");
        await SiteContent.CreateDocumentType(Remote, PageType, "testPage");
        await SiteContent.GrantPublisherPermissions(Local);
        await SaveServer("remote", RemoteUrl + "/umbraco");

        // This writes straight to the in-process site's config service, where the line above goes
        // through the local site's Management API.
        InProcess.Services.GetRequiredService<SyncPublishConfigService>().SaveServer(new SyncPublishServer { Alias = "remote", Name = "remote", Url = RemoteUrl + "/umbraco" });
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends the whole tree started by bash, not just the shell, so no site keeps
        // holding its port after the tests.
        InProcess.Dispose();
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
        return Task.CompletedTask;
    }

    public static string DataFolder(string name) => Path.Combine(Root, "sites", name);

    /// <summary>
    ///  the pack folder of a publish on a site (umbraco/Data/TEMP/uSync/receive/{id}).
    /// </summary>
    public static string PackFolder(string site, Guid id)
        => Path.Combine(DataFolder(site), "umbraco", "Data", "TEMP", "uSync", "receive", id.ToString());

    private async Task StartSite(int port, string name, params string[] environment)
    {
        var data = DataFolder(name);
        // Deleting the data folder gives each run fresh data. Only the parent is created, and that
        // is enough for the log file, which sits beside the folder as {name}.log.
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);

        var info = new ProcessStartInfo("bash", [Path.Combine(Root, "site", "start.sh"), port.ToString(), name, .. environment])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["NOBUILD"] = "1";

        var process = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("cannot start " + name);
        // Output and error events arrive on different threads, so the writer is synchronized.
        // AutoFlush keeps the log complete when a failed start points at it.
        var log = TextWriter.Synchronized(new StreamWriter(data + ".log") { AutoFlush = true });
        process.OutputDataReceived += (_, e) => log.WriteLine(e.Data);
        process.ErrorDataReceived += (_, e) => log.WriteLine(e.Data);
        // Both streams are redirected and must be read, or the child can block once a pipe buffer
        // fills.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);

        using var client = new HttpClient();
        var status = $"http://127.0.0.1:{port}/umbraco/management/api/v1/server/status";
        var timer = Stopwatch.StartNew();
        // The status is polled every 500 ms for up to 3 minutes. A refused connection or a
        // non-success answer throws HttpRequestException and is retried. The exit check comes
        // first, so a crashed site fails at once with its exit code.
        while (timer.Elapsed < TimeSpan.FromMinutes(3))
        {
            if (process.HasExited) throw new InvalidOperationException($"{name} stopped with {process.ExitCode}, see {data}.log");
            try
            {
                if ((await client.GetStringAsync(status)).Contains("\"Run\"")) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(500);
        }

        throw new TimeoutException($"{name} did not reach Run");
    }

    /// <summary>
    ///  log in to the back office (as ../shared/backoffice-login.sh does) and return a client
    ///  that sends the token.
    /// </summary>
    public static async Task<HttpClient> LoginAsync(string baseUrl, string user = "admin@example.com", string password = "Password1234!")
    {
        var cookies = new CookieContainer();
        // Redirects are not followed, so the authorize call is not sent on to oauth_complete. The
        // cookie container carries the login session into that call.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(baseUrl) };

        var login = await client.PostAsJsonAsync("/umbraco/management/api/v1/security/back-office/login", new { username = user, password });
        login.EnsureSuccessStatusCode();

        // 48 random bytes make 64 base64url characters with no padding. The SHA-256 challenge is
        // 32 bytes, which is 44 base64 characters less one '=', so 43.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var redirect = $"{baseUrl}/umbraco/oauth_complete";

        // The answer to this call is not checked; only the token request below must succeed.
        await client.GetAsync($"/umbraco/management/api/v1/security/back-office/authorize?client_id=umbraco-back-office&response_type=code&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}&code_challenge_method=S256&scope=offline_access&state=x");

        var token = await client.PostAsync("/umbraco/management/api/v1/security/back-office/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = "[redacted]",
            ["grant_type"] = "authorization_code",
            ["client_id"] = "umbraco-back-office",
            ["redirect_uri"] = redirect,
            ["code_verifier"] = verifier,
        }));
        token.EnsureSuccessStatusCode();

        client.DefaultRequestHeaders.Add("Authorization", "Bearer [redacted]");
        return client;
    }

    /// <summary>
    ///  a call to the publisher's Management API on the local site, answered as JSON.
    /// </summary>
    public async Task<JsonNode?> Publisher(HttpMethod method, string action, object? body = null)
    {
        using var request = new HttpRequestMessage(method, "/umbraco/management/api/v1/usync/publisher/" + action);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Local.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{action}: {(int)response.StatusCode} {text}");
        // An empty body gives null instead of a parse error.
        return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
    }

    public Task<JsonNode?> Get(string action) => Publisher(HttpMethod.Get, action);

    public Task<JsonNode?> Post(string action, object body) => Publisher(HttpMethod.Post, action, body);

    /// <summary>
    ///  save a server through the API, as the back office sends it.
    /// </summary>
    public Task<JsonNode?> SaveServer(string alias, string url, object? allowedServers = null, string? baseUrl = null)
        => Post("SaveServer", new { alias, name = alias, url, baseUrl, icon = "icon-server", enabled = true, pullEnabled = true, publisherConfig = "", allowedServers = allowedServers ?? Array.Empty<object>() });

    /// <summary>
    ///  create a media folder through Umbraco's Management API; returns its key.
    /// </summary>
    public async Task<Guid> CreateMediaFolder(string name, Guid? parent = null)
    {
        // The key is chosen here, so the caller can use the folder without reading the answer.
        var key = Guid.NewGuid();
        var response = await Local.PostAsJsonAsync("/umbraco/management/api/v1/media", new
        {
            id = key,
            mediaType = new { id = "f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d" },
            parent = parent is null ? null : new { id = parent },
            values = Array.Empty<object>(),
            variants = new[] { new { culture = (string?)null, segment = (string?)null, name } },
        });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return key;
    }

    /// <summary>
    ///  create a pipeline for a strategy of the publisher, set its options and process it
    ///  a step at a time until it completes or fails; answers the last state.
    /// </summary>
    public async Task<JsonNode> RunPipeline(string strategy, object options, HttpClient? client = null, params string[] until)
    {
        client ??= Local;
        var pipeline = await client.Send(HttpMethod.Post, "processing/create", new { processor = "PublisherPipeline", strategy });
        var id = (string)pipeline!["id"]!;
        await client.Send(HttpMethod.Post, $"processing/{id}/options", options);

        // No more than 100 steps are run, so a pipeline that never ends returns its last state
        // instead of looping. A status named in until stops it early.
        for (var i = 0; i < 100; i++)
        {
            pipeline = await client.Send(HttpMethod.Post, $"processing/{id}/process");
            var status = (string)pipeline!["status"]!;
            if (status is "Completed" or "Failed" || until.Contains(status)) break;
        }
        return pipeline!;
    }

    /// <summary>
    ///  the options of a push or pull of documents (with their children and media).
    /// </summary>
    public static object DocumentOptions(string mode, string server, params Guid[] keys)
        => Options(mode, server, "document", keys);

    public static object Options(string mode, string server, string entityType, Guid[] keys, bool createRestorePoint = false, Dictionary<string, string>? custom = null) => new
    {
        mode, server, entityType,
        items = keys.Select(x => new { udi = $"umb://{entityType}/{x:N}" }),
        publisherOptions = new { includeChildren = true, includeMedia = true, createRestorePoint },
        custom = custom ?? [],
    };

    /// <summary>
    ///  a scalar read from a site's SQLite database.
    /// </summary>
    public static object? QueryDb(string site, string sql)
    {
        var db = Path.Combine(DataFolder(site), "umbraco", "Data", "Umbraco.sqlite.db");
        // The file is opened read-only and without pooling, so nothing holds it open after this
        // call while the site may still write to it.
        using var connection = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "uSync.Publisher.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("uSync.Publisher.sln");
    }
}

/// <summary>
/// xUnit makes one SitesFixture for all classes in this collection, so the sites start once per run
/// and the collection's tests do not run in parallel.
/// </summary>
[CollectionDefinition(Name)]
public class SitesCollection : ICollectionFixture<SitesFixture>
{
    public const string Name = "sites";
}
