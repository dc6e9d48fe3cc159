// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the current back-office user and its permissions.
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;

namespace uSync.Expansions.Core.Authorization;

/// <summary>Answers questions about the current back-office user.</summary>
public interface IuSyncAccessHelper
{
    Task<IUser?> GetUser();

    /// <summary>True when the current user's groups grant the permission.</summary>
    Task<bool> IsAuthorized(string permission);
}

/// <summary>Reads the current back-office user from Umbraco's security accessor.</summary>
public class uSyncAccessHelper(IBackOfficeSecurityAccessor securityAccessor) : IuSyncAccessHelper
{
    public Task<IUser?> GetUser() => Task.FromResult(securityAccessor.BackOfficeSecurity?.CurrentUser);

    public async Task<bool> IsAuthorized(string permission)
    {
        var user = await GetUser();
        return user?.Groups.Any(x => x.Permissions.Contains(permission)) == true;
    }
}
