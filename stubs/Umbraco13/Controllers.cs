// Stand-in for Umbraco 13's Umbraco.Cms.Web.BackOffice (absent from Umbraco 18): the old back-office JSON controller base, so the old screens compile.
using Microsoft.AspNetCore.Mvc;

namespace Umbraco.Cms.Web.BackOffice.Controllers;

/// <summary>Base of Umbraco 13's back-office JSON controllers; here a plain class that MVC does not pick up (no route is added).</summary>
[NonController]
public abstract class UmbracoAuthorizedJsonController
{
}
