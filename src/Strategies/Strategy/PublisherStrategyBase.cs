/*
 * The base class for publisher strategies. It builds named shared steps and actions, and decides
 * whether a strategy applies by checking the user's permissions against the
 * uSyncStrategyRequirementsAttribute on the concrete type. Steps run either locally, or remotely
 * by posting a PublisherActionRequest to a server's uSyncReceive endpoint over an HMAC-signed
 * HttpClient. While a remote call is in flight, an optional SignalR hub connection relays the
 * remote server's progress to the caller's callbacks. The constructor fills the shared steps
 * first, then the shared actions that use them, and then the derived type's actions.
 */
#pragma warning disable IDE0060 // Remove unused parameter unless we are nolonger using the same 'boiler plate' method.
using System.Net.Http.Headers;
using System.Threading.Channels;

using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Extensions;

using uSync.BackOffice;
using uSync.BackOffice.Hubs;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.Strategies;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Security;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies.Extensions;

namespace uSync.Publisher.Strategies.Strategy;

public abstract class PublisherStrategyBase
{
    /// <summary>
    /// Copied from the attribute's Requires list; a user needs only one of these for IsValid to
    /// pass.
    /// </summary>
    protected readonly string[] _permissions;
    protected readonly ILoggerFactory LoggerFactory;
    protected readonly ILogger<PublisherStrategyBase> Logger;
    protected readonly SyncPublishConfigService SyncPublishConfig;
    protected readonly SyncServerService ServerService;

    protected readonly Umbraco.Cms.Core.Services.IUserService userService;

    /// <summary>
    /// The entry assembly's name, or an empty string when there is none; it is stamped onto every
    /// remote request.
    /// </summary>
    protected readonly string _siteAssemblyName;

    /// <summary>
    ///  Shared Steps, for use in the Actions. remember to call InitializeSharedSteps from the constructor. 
    ///  or override `InitializeSharedSteps` to change how they initialize. 
    /// </summary>
    protected Dictionary<string, IProcessingAction> _sharedActions
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are compared ignoring case, so "Import.Start" finds the same step as "import.start".
    /// </summary>
    protected Dictionary<string, IProcessingStep> _sharedSteps
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled by the derived class in InitializeActions and returned as-is by GetActions.
    /// </summary>
    protected List<IProcessingAction> _actions = [];

    public PublisherStrategyBase(
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<PublisherStrategyBase> logger,
        SyncPublishConfigService syncPublishConfig,
        Umbraco.Cms.Core.Services.IUserService userService)
    {
        ServerService = serverService;

        // Runs before Logger and SyncPublishConfig are assigned, so an override must not use them
        // here. The step delegates only read SyncPublishConfig when they are invoked. Steps must
        // come before actions because the send-to-background action looks up its step by key.
        InitializeSharedSteps();
        InitializeSharedActions();

        LoggerFactory = loggerFactory;
        Logger = logger;

        SyncPublishConfig = syncPublishConfig;
        _siteAssemblyName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "";

        // Passing true makes an attribute declared on a base class count too. A strategy without
        // the attribute cannot be constructed.
        var attribute = GetType().GetCustomAttribute<uSyncStrategyRequirementsAttribute>(true)
            ?? throw new InvalidOperationException(GetType().Name + " Missing uSyncStrategyRequirementsAttribute");

        _permissions = attribute.Requires;

        // userService is assigned after this call, so it is still null while InitializeActions
        // runs.
        InitializeActions();

        this.userService = userService;
    }

    /// <summary>
    ///  define the list of actions in this strategy
    /// </summary>
    protected abstract void InitializeActions();

    /// <summary>
    /// The bundle is ignored; every call returns the same list built at construction.
    /// </summary>
    public virtual List<IProcessingAction> GetActions(IProcessingBundle bundle)
        => _actions;

    public virtual bool IsValid(IProcessingBundle bundle)
    {
        // Reads permissions for node id "-1". A bundle with no user gets an empty list, so IsValid
        // returns false.
        var permissions = bundle.User?.GetPermissions("-1", userService) ?? [];
        return permissions.ContainsAny(_permissions);
    }

    protected virtual void InitializeSharedSteps()
    {
        // Each step's name matches its dictionary key, so derived classes can fetch steps by name.
        _sharedSteps["import.start"] = new ProcessingStep("import.start", StartImport);
        _sharedSteps["import.end"] = new ProcessingStep("import.end", EndImport);
        _sharedSteps["send-to-background"] = new ProcessingStep("send-to-background", SendToBackground);
    }

    protected virtual void InitializeSharedActions()
    {
        _sharedActions["import.config"] = new ProcessingAction("import.config", "usync-publish-config-step");
        _sharedActions["import.language"] = new ProcessingAction("import.language", "usync-publish-lang-step");
        _sharedActions["import.report"] = new ProcessingAction("import.report", "usync-publish-report-step");
        _sharedActions["import.result"] = new ProcessingAction("import.result", "usync-publish-result-step");

        // Indexing _sharedSteps throws a KeyNotFoundException if an override of
        // InitializeSharedSteps dropped this step.
        _sharedActions["send-to-background"] = new ProcessingAction("send-to-background")
        {
            Steps = [_sharedSteps["send-to-background"]]
        };
    }
    /// <summary>
    /// Never does the work itself; it returns a response asking the framework to post the job to
    /// the background. With no background_releaseDate option the date is DateTime.MinValue, so the
    /// job is not scheduled and Schedule is null. A release date later than UtcNow sets Schedule to
    /// that date and shows the scheduled element. The comparison uses UtcNow, so the date is
    /// treated as UTC.
    /// </summary>
    protected Task<Attempt<IProcessingStepResponse>> SendToBackground(IProcessingBundle bundle)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);

        var date = request.Options.Custom.ValueOrDefault("background_releaseDate", DateTime.MinValue);

        var result = new PublisherActionResult(request.Id, true, receiveSupported: true);

        var scheduled = date > DateTime.UtcNow;

        var response = result.ToStepResponse();
        response.Background = new()
        {
            PostToBackground = true,
            ElementName = scheduled ? "usync-publish-background-scheduled-step" : null,
            CompletedElement = "usync-publish-background-completed-step",
            Schedule = date <= DateTime.UtcNow ? null : date,
            Note = $"Scheduled {request.Mode} to/from {request.Server!}"
        };

        return Task.FromResult(Attempt<IProcessingStepResponse>.Succeed(response));
    }

    /// <summary>
    /// The attempt succeeds or fails from the action result's Success flag; the response is built
    /// either way, so a failure still carries its details.
    /// </summary>
    protected async Task<Attempt<IProcessingStepResponse>> ProcessStep(
        IProcessingBundle bundle,
        Func<PublisherActionRequest, Task<PublisherActionResult>> step)
    {

        var actionResult = await step(bundle.ToPublisherActionRequest(SyncPublishConfig.Options));
        return Attempt<IProcessingStepResponse>.If(actionResult.Success, actionResult.ToStepResponse());
    }

    protected async Task<Attempt<IProcessingStepResponse>> ProcessStep(
        IProcessingBundle bundle,
        Func<SyncPublishRequest, Task<SyncPublishResponse>> step)
    {
        // Builds the action request and turns it into a SyncPublishRequest before handing it to
        // the request-based overload.
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options).ToPublishRequest();
        return await ProcessStep(request, step);
    }

    protected async Task<Attempt<IProcessingStepResponse>> ProcessStep(
        SyncPublishRequest request,
        Func<SyncPublishRequest, Task<SyncPublishResponse>> step)
    {
        // The request is passed to ToActionResult so the result can be tied back to it.
        var actionResult = (await step(request)).ToActionResult(request);
        return Attempt<IProcessingStepResponse>.If(actionResult.Success, actionResult.ToStepResponse());
    }

    /// <summary>
    /// Runs the step synchronously and wraps the outcome in a completed task.
    /// </summary>
    [Obsolete("Use the async version of ProcessStep will be removed in v17")]
    protected Task<Attempt<IProcessingStepResponse>> ProcessStep(
        IProcessingBundle bundle,
        Func<SyncPublishRequest, SyncPublishResponse> step)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options).ToPublishRequest();
        var actionResult = step(request).ToActionResult(request);

        return Task.FromResult(Attempt<IProcessingStepResponse>.If(actionResult.Success, actionResult.ToStepResponse()));
    }

    #region Base Steps


    /// <summary>
    /// Does no work; it only reports a "Starting" response for the request. EndImport does the same
    /// with "Completed".
    /// </summary>
    public Task<Attempt<IProcessingStepResponse>> StartImport(IProcessingBundle bundle)
        => Task.FromResult(Attempt<IProcessingStepResponse>.Succeed(
            bundle.ToPublisherActionRequest(SyncPublishConfig.Options).ToPublishRequest().ToStepResponse("Starting")));

    public Task<Attempt<IProcessingStepResponse>> EndImport(IProcessingBundle bundle)
        => Task.FromResult(Attempt<IProcessingStepResponse>.Succeed(
            bundle.ToPublisherActionRequest(SyncPublishConfig.Options).ToPublishRequest().ToStepResponse("Completed")));

    /// <summary>
    ///  Upload file to remote server.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="stream"></param>
    /// <returns></returns>
    protected async Task<string> UploadFile(string url, Stream stream, uSyncCallbacks? callbacks)
    {
        // Returns the Guid string the remote server sends back for the upload.
        ArgumentNullException.ThrowIfNull(stream);

        // Rewinds the stream because the caller has usually just written it; this needs a seekable
        // stream.
        stream.Seek(0, SeekOrigin.Begin);
        var content = new StreamContent(stream);
        // A random Guid is used as both the form field name and, with ".zip" added, the file name.
        var filename = Guid.NewGuid().ToString();

        using var client = GetHMACClient();
        using var formData = new MultipartFormDataContent();

        formData.Add(content, filename, filename + ".zip");
        using var response = await client.PostAsync(url, formData);

        // The body is read before the status check so that a failed upload's exception includes
        // the server's message.
        var id = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception("Upload fail: " + filename + " - " + id);
        }

        // The body may come as a JSON-quoted string, so the quotes are trimmed before parsing. A
        // body that is not a Guid logs a warning and throws.
        if (Guid.TryParse(id.Trim('\"'), out var resultId))
        {
            return resultId.ToString();
        }

        Logger.LogWarning("Upload didn't return the expected Guid {error}", id);
        throw new InvalidOperationException("Upload failed", new InvalidDataException(id));
    }

    protected async Task<Attempt<IProcessingStepResponse>> RemoteProcessingStep(IProcessingBundle bundle, string method)
    {
        var request = bundle.ToPublisherActionRequest(SyncPublishConfig.Options);
        return await RemoteProcessingStep(request, method);
    }

    protected async Task<Attempt<IProcessingStepResponse>> RemoteProcessingStep(PublisherActionRequest request, string method)
    {
        var actionResult = await RunRemotePublishRequest(request, method);
        return Attempt<IProcessingStepResponse>.If(actionResult.Success, actionResult.ToStepResponse());
    }

    private async Task<PublisherActionResult> RunRemotePublishRequest(PublisherActionRequest request, string method)
    {
        // A request must name a server alias; an unknown alias throws KeyNotFoundException.
        if (request.Server == null)
        {
            throw new NullReferenceException("Server name is missing");
        }

        var server = ServerService.GetServer(request.Server, false) ?? throw new KeyNotFoundException("Cannot find server $" + request.Server);

        var url = GetEndPointByUrl(server.Url, method);
        // The hub may be null, when the server cannot be found or the connection fails; the
        // request still proceeds without live progress.
        var hub = await GetSignalRHub(server.Alias, method, request.Callbacks);

        try
        {
            using var client = GetHMACClient();

            request.SiteAssemblyName = _siteAssemblyName;
            // Sends the hub's connection id to the remote side, or an empty string when there is
            // no hub.
            request.ClientId = hub?.ConnectionId ?? string.Empty;
            request.HandlerFolder ??= string.Empty;

            if (hub is null)
            {
                // Without a hub only a rough progress update is given. For example, PageNumber 3
                // reports "method folder (3/n)" as 3 of Math.Max(3, 10) = 10.
                request.Callbacks?.Update?.Invoke($"{method} {request.HandlerFolder} ({request.PageNumber}/n)", request.PageNumber, Math.Max(request.PageNumber, 10));
            }


            var response = await client.PostOptionsAsync(url, request);

            await response.EnsureRemoteResponse();
            var result = await response.GetRequestResult();

            // A null parsed result becomes a failed PublisherActionResult for the request's id.
            return result?.ToActionResult(request) ?? new PublisherActionResult(request.Id, false);
        }
        finally
        {
            // The hub is disposed even when the post throws, so no connection outlives the call.
            if (hub is not null) await hub.DisposeAsync();
        }
    }


    /// <summary>
    /// Each call builds a new HMACHandler and client; callers dispose the client. The timeout is
    /// RequestTimeout, in seconds.
    /// </summary>
    protected HttpClient GetHMACClient()
    {
        // configure the client, so we can use it when we need it.
        var handler = new HMACHandler(SyncPublishConfig, ServerService, LoggerFactory.CreateLogger<HMACHandler>());
        var client = HttpClientFactory.Create(handler);

        client.Timeout = TimeSpan.FromSeconds(SyncPublishConfig.Options.RequestTimeout);

        return client;
    }

    protected async Task<HubConnection?> GetSignalRHub(string alias, uSyncCallbacks callbacks)
        => await GetSignalRHub(alias, string.Empty, callbacks);

    /// <summary>
    /// Returns null rather than throwing when the alias is unknown or the connection fails, so
    /// callers must handle a missing hub.
    /// </summary>
    protected async Task<HubConnection?> GetSignalRHub(string alias, string prefix, uSyncCallbacks callbacks)
    {
        HubConnection? connection = null;
        try
        {
            var server = ServerService.GetServer(alias, false);
            if (server == null) return null;
            var url = $"{server.Url}/SyncHub";
            connection = new HubConnectionBuilder().WithUrl(url).Build();
            var prefixString = !string.IsNullOrWhiteSpace(prefix) ? $"{prefix} - " : "";

            // Only a close caused by an error triggers a restart, after a random delay of 0 to 4
            // whole seconds (Next(0, 5) times 1000 ms).
            connection.Closed += async (error) =>
            {
                // a connection closed by us (stopped or disposed) is not restarted.
                if (error is null) return;
                await Task.Delay(new Random().Next(0, 5) * 1000);
                connection ??= new HubConnectionBuilder().WithUrl(url).Build();

                await connection.StartAsync();
            };

            // Progress text combines the server description, the optional prefix and the message.
            // For example, a prefix "x" yields "x - " before the message.
            connection.On<uSyncUpdateMessage>("Update", (msg) =>
            {
                callbacks?.Update?.Invoke($"{server.Description} || {prefixString} {msg.Message}", msg.Count, msg.Total);
            });

            connection.On<uSync.BackOffice.Models.SyncProgressSummary>("add", (summary) =>
            {
                callbacks?.Callback?.Invoke(summary);
            });



            // Handlers are registered before starting, so messages sent right after the connection
            // opens are not missed.
            await connection.StartAsync();

            return connection;
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Unable to connect to remote signalR hub {error}", ex.Message);
            // A connection that was built but failed to start is disposed before returning null.
            if (connection is not null) await connection.DisposeAsync();
            return null;
        }
    }

    /// <summary>
    /// The path is appended directly, so a server Url ending in "/" gives a double slash.
    /// </summary>
    protected static string GetEndPointByUrl(string url, string method)
        => $"{url}/uSyncReceive/uSyncReceiveApi/{method}";

    protected static string GetEndPointByUrl(string url, string method, Guid id)
        => $"{GetEndPointByUrl(url, method)}?id={id}";

    /// <summary>
    /// Throws KeyNotFoundException for an unknown alias, unlike GetSignalRHub, which returns null.
    /// </summary>
    protected string GetServerEndPoint(string alias, string method)
    {
        var server = ServerService.GetServer(alias, false)
            ?? throw new KeyNotFoundException("No server with alias " + alias);

        return GetEndPointByUrl(server.Url, method);
    }

    /// <summary>
    /// Appends the id as an "id" query string value to the server's method endpoint.
    /// </summary>
    protected string GetServerEndPoint(string alias, string method, Guid id)
        => $"{GetServerEndPoint(alias, method)}?id={id}";

    #endregion
}
