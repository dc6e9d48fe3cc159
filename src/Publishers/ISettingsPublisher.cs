using System.Threading.Tasks;

using uSync.Publisher.Controllers;

namespace uSync.Publisher.Publishers;

/// <summary>
///  interface to get uSync config off a server - allowing us to automatically use the SyncID and 
///  other config from a remote server, during setup.
/// </summary>
public interface ISettingsPublisher
{
    /// <summary>
    /// A null result means no settings were obtained from the url.
    /// </summary>
    Task<SyncSettingsRequestModel?> GetSettings(string? url);
}
