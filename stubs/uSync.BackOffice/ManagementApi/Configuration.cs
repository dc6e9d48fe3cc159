// Stand-in for uSync.Backoffice.Management.Api (uSync's management API library): the versioned route of its controllers.
using Umbraco.Cms.Api.Management.Routing;

namespace uSync.Backoffice.Management.Api.Configuration;

/// <summary>Route of a uSync management API controller: /umbraco/management/api/v{version}/usync/{template}.</summary>
public class uSyncVersionedRouteAttribute(string template)
    : VersionedApiBackOfficeRouteAttribute($"usync/{template.ToLowerInvariant()}")
{ }
