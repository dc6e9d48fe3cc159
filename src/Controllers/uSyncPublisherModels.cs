/*
 * Camel-cased JSON models for the settings and status endpoints: a server list for settings
 * requests, user group and publisher listings, and a server's enabled flag, status and message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Newtonsoft.Json;

using uSync.Publisher.Configuration;
using uSync.Publisher.Models;

namespace uSync.Publisher.Controllers;


[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class SyncSettingsRequestModel
{
    public List<SyncPublishServer>? Servers { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class UserGroupListModel
{
    public string? Alias { get; set; }
    public string? Name { get; set; }
    public string? Icon { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class uSyncPublisherView
{
    public string? Name { get; set; }
    public string? Alias { get; set; }
    public string? Description { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class uSyncPublishServerStatus
{
    public bool Enabled { get; set; }

    /// <summary>
    /// The string-enum converter belongs to System.Text.Json, so it applies only under that
    /// serializer; the class-level naming attribute applies only under Newtonsoft.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public SyncServerStatus Status { get; set; }
    public string? Message { get; set; }
}
