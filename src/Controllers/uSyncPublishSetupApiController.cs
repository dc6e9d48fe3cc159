using Jumoo.Processing.Core.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using uSync.Publisher.Configuration;
using uSync.Publisher.Controllers.Settings.Models;

using Umbraco.Cms.Api.Common.Filters;
using Umbraco.Cms.Web.Common.Routing;

namespace uSync.Publisher.Controllers;

/// <summary>
///  This controller runs on the servers that are being published to
///  we use it to update the server settings with the ones sent from
///  the uSync Publisher 
/// </summary>
/// <remarks>
///  This is the same on all uSync versions, because it is run on the
///  content receivers, which might not be on the same version of uSync.
///  
///  The remote endpoint should always be quite backward compatible
///  
/// </remarks>
[BackOfficeRoute("uSyncReceive/uSyncPublishSetupApi")]
[JsonOptionsName("BackOffice")]
public class uSyncPublishSetupApiController : Controller
{

    /// <summary>
    /// Holds server settings for this receiving site. Every change made by SyncSettings goes
    /// through it.
    /// </summary>
    private readonly SyncPublishConfigService _publishConfig;

    public uSyncPublishSetupApiController(SyncPublishConfigService publishConfigService)
    {
        _publishConfig = publishConfigService;
    }

    /// <summary>
    ///  Set all the servers to be on the system
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpPost("SyncSettings")]
    public async Task<bool> SyncSettings(SyncSettingsRequestModel model)
    {

        // this fix SHOULD fix it if it is a miss-match with conent type or something
        // that prevents the request from being read correctly 
        if (model.Servers == null || model.Servers.Count == 0)
        {
            // reset the body stream 
            this.Request.Body.Seek(0, SeekOrigin.Begin);

            // read entire body as string
            this.Request.Body.ToString();
            // When binding left no servers, the raw body is read again as UTF-8 JSON and parsed
            // directly, so a request whose content type stopped binding can still supply its
            // servers.
            using (var reader = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
            {
                // just read body of the request and decode it.
                var body = reader.ReadToEnd();
                var modelFromBody = body.DeserializeJson<SyncSettingsRequestModel>();
                // If the body parse yields null, the originally bound model is kept and the checks
                // below run against it.
                model = modelFromBody ?? model;
            }
        }

        // storing settings means that incoming is enabled for this publisher instance
        if (_publishConfig.Options.IncomingEnabled == false) return false;

        // settings must have servers
        if (model.Servers == null) return false;

        // save or create all the servers in the settings file.
        foreach (var server in model.Servers)
        {
            // Every incoming server is saved before any removal, so a server named in the request
            // is never deleted below.
            _publishConfig.SaveServer(server);
        }

        // work out if any servers need removing from the settings.
        // by getting a list of servers aliases and deleting any others.
        var aliases = model.Servers.Select(x => x.Alias).ToArray();
        // This is a full replace. A stored server whose alias is absent from the request is
        // deleted. For example, stored "a", "b" and "c" against incoming "a" and "c" deletes "b".
        // An empty Servers list deletes every stored server. Alias matching is case-sensitive.
        var removable = _publishConfig.GetServers(true)
            .Where(x => aliases.Contains(x.Alias) == false)
            .Select(x => x.Id);

        //remove any items that were not in the settings (full replace)
        foreach (var id in removable)
        {
            // The query is deferred, so GetServers runs only when this loop starts, after all the
            // saves above.
            _publishConfig.Delete(id);
        }

        return await Task.FromResult(true);
    }

    /// <summary>
    ///  Get all the servers currenlty installed on this envionment
    /// </summary>
    [Authorize(AuthenticationSchemes = "uSyncPublisherAuth")]
    [HttpGet("GetSettings")]
    public async Task<SyncSettingsRequestModel> GetSettings()
    {
        // Uses the same GetServers(true) list that SyncSettings compares against. Posting this
        // result back deletes nothing, because every alias is present.
        var request = new SyncSettingsRequestModel() { Servers = [] };
        foreach (var server in _publishConfig.GetServers(true))
        {
            request.Servers.Add(server);
        }

        return await Task.FromResult(request);
    }
}
