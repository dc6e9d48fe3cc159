using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace uSync.Publisher.Models;

/// <summary>
///  push an update to the u.i via a event message
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PubisherUpdateMessage
{
    /// <summary>
    ///  Message title
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    ///  Message blocks to dispay/
    /// </summary>
    public string[] Blocks { get; set; }
}
