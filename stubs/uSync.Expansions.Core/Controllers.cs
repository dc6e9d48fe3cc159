// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the base of the add-ons' Management API controllers.
using Umbraco.Cms.Api.Management.Controllers;

namespace uSync.Expansions.Core.Controllers;

/// <summary>Base of the add-ons' back-office (Management API) controllers; back-office authorization comes with the base.</summary>
public abstract class uSyncExpansionsControllerBase : ManagementApiControllerBase
{ }
