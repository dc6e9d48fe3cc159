/*
 * Camel-cased JSON shapes for a server sync call: the request carries an array of server strings,
 * the result an overall flag plus a bool per server.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace uSync.Publisher.Controllers;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ServerSyncRequest
{
    public string[]? Servers { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ServerSyncResult
{
    public bool Success { get; set; }
    public IDictionary<string, bool>? Servers { get; set; }
}
