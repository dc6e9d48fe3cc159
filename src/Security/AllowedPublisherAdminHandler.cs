/*
 * Grants a policy only when an Umbraco backoffice user can be read from the request's claims
 * principal and that user's allowed sections contain the requirement's section alias. An
 * unresolved user or a missing section both give false, so the requirement fails.
 */
using Microsoft.AspNetCore.Authorization;

using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security.Authorization;

namespace uSync.Publisher.Security;

internal class AllowedPublisherAdminHandler : Umbraco.Cms.Api.Management.Security.Authorization.MustSatisfyRequirementAuthorizationHandler<AllowedPublisherAdminRequirement>
{
    private readonly IAuthorizationHelper _authorizationHelper;
    public AllowedPublisherAdminHandler(IAuthorizationHelper authorizationHelper) => _authorizationHelper = authorizationHelper;
    protected override Task<bool> IsAuthorized(AuthorizationHandlerContext context, AllowedPublisherAdminRequirement requirement)
        => Task.FromResult(_authorizationHelper.TryGetUmbracoUser(context.User, out IUser? user)
                           && user?.AllowedSections.Contains(requirement.AllowedSection) == true);
}
