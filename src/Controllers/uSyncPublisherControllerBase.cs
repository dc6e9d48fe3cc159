/*
 * Shared base for the Publisher management API controllers: it pins routes to API version 1.0
 * under the Publisher route and gives subclasses the licence manager, publish configuration and
 * server service. Subclasses call IsLicenced before licensed work, GetServerInfo to label a server
 * alias for display, and GetUmbracoUrl to build links back into this site's back office.
 */
using Asp.Versioning;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using uSync.Backoffice.Management.Api.Configuration;
using uSync.Expansions.Core.Controllers;
using uSync.Publisher.Configuration;
using uSync.Publisher.Services;

using Umbraco.Cms.Api.Common.Attributes;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Web.Common.Routing;
using Umbraco.Extensions;

namespace uSync.Publisher.Controllers;

[ApiVersion("1.0")]
[uSyncVersionedRoute("Publisher")]
[MapToApi("uSyncPublisher")]

public class uSyncPublisherControllerBase : uSyncExpansionsControllerBase
{

    private readonly IHostingEnvironment _hostingEnvironment;
    private GlobalSettings _globalSettings;

    protected readonly SyncPublishConfigService _publishConfig;
    protected readonly SyncServerService _serverService;
    protected readonly uSync.Expansions.Core.CompleteManager _manager;

    public uSyncPublisherControllerBase(
        uSync.Expansions.Core.CompleteManager manager,
        IHostingEnvironment hostingEnvironment,
        IOptionsMonitor<GlobalSettings> globalSettings,
        SyncPublishConfigService publishConfig,
        SyncServerService serverService)
    {
        _manager = manager;
        _hostingEnvironment = hostingEnvironment;

        _publishConfig = publishConfig;
        _serverService = serverService;

        _globalSettings = globalSettings.CurrentValue;
        // Subscribing keeps the cached settings in step with configuration reloads, rather than
        // fixed at the value read during construction.
        globalSettings.OnChange(settings => _globalSettings = settings);
    }


    /// <summary>
    ///  Is the Publisher licensed.
    /// </summary>
    protected bool IsLicenced() => _manager.IsValid("Publisher", uSyncPublisher.AppVersion);


    /// <summary>
    ///  The name and icon for a server alias
    /// </summary>
    protected (string name, string icon) GetServerInfo(string alias)
    {
        var target = _serverService.GetServer(alias, true);
        if (target != null)
            return (target.Name, target.Icon);

        // An alias with no matching server falls back to the alias itself as the name, paired with
        // a generic server icon, so callers always get something to show; e.g. "staging" with no
        // server gives ("staging", "icon icon-server").
        return (alias, "icon icon-server");
    }

    /// <summary>
    ///  Use the Global settings to work out the back office path for Umbraco.
    /// </summary>
    protected string GetUmbracoUrl()
        => _hostingEnvironment.ApplicationMainUrl.AbsoluteUri.TrimEnd('/') + _hostingEnvironment.GetBackOfficePath();
}
