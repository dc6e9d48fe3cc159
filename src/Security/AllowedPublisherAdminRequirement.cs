/*
 * Carries the one section alias that AllowedPublisherAdminHandler looks for in a user's allowed
 * sections.
 */
using Microsoft.AspNetCore.Authorization;

namespace uSync.Publisher.Security;

internal sealed class AllowedPublisherAdminRequirement : IAuthorizationRequirement
{
    public string AllowedSection { get; }

    public AllowedPublisherAdminRequirement(string allowedSection) => AllowedSection = allowedSection;
}
