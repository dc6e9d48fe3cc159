/*
 * Flattens a stored server configuration into an editable view model for the back office, and is
 * also bound back from the client when a server is saved. The copying constructor maps each field,
 * wraps the send settings in SyncSendOptions and lifts the user groups out of them. It then
 * rewrites any publisher setting that arrived as a JSON element into a boolean. PublisherConfig
 * starts empty; the controller fills it from the server's publisher.
 */
using System.Text.Json;

using Umbraco.Extensions;

using uSync.Publisher.Configuration;

namespace uSync.Publisher.Controllers.Servers.Models;

public class SyncPublishServerView
{
    public SyncPublishServerView() { }

    public SyncPublishServerView(SyncPublishServer server)
    {
        Key = server.Key;
        Id = server.Alias;
        Alias = server.Alias;
        Enabled = server.PushEnabled;
        PullEnabled = server.PullEnabled;
        Name = server.Name;
        Description = server.Description;
        Icon = server.Icon;
        SendSettings = new(server.SendSettings);
        Url = server.Url;
        SortOrder = server.SortOrder;
        Publisher = server.Publisher;
        BaseUrl = server.BaseUrl;
        PublisherSettings = server.PublisherSettings;
        // A null allowed-server list becomes an empty list, so the view never exposes null here.
        AllowedServers = server.AllowedServers?.ToList() ?? [];
        PublisherConfig = "";
        // User groups live inside the send settings; a server without send settings gets an empty
        // array.
        UserGroups = server.SendSettings?.UserGroups ?? [];

        ConvertPublisherSettings();
    }

    private void ConvertPublisherSettings()
    {
        // very hacky - but some things come in as JsonElement - we convert them to the correct types 
        // as and when we need. 
        try
        {
            // The empty catch below means any exception stops the loop silently, leaving the
            // remaining settings as they were.
            if (PublisherSettings?.Keys == null) return;
            foreach (var setting in PublisherSettings.Keys)
            {
                var item = PublisherSettings[setting];
                // Only JsonElement values are touched; values of any other type are kept. The raw
                // JSON text is converted to a bool, so a JSON true stays true and anything that
                // does not convert becomes false.
                if (item is JsonElement element)
                {
                    var booleanValue = element.GetRawText().TryConvertTo<bool>();
                    PublisherSettings[setting] = booleanValue.Success && booleanValue.Result;
                }
            }
        }
        catch { }
    }

    public Guid Key { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool PullEnabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; } = "icon-bug";
    public string Url { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    public string? BaseUrl { get; set; }

    public SyncSendOptions? SendSettings { get; set; }
    public string Publisher { get; set; } = "realtime";
    public string PublisherConfig { get; set; }

    /// <summary>
    /// Keys compare case-insensitively only with this default dictionary; the copying constructor
    /// replaces it with the server's own dictionary and whatever comparer that has.
    /// </summary>
    public IDictionary<string, object> PublisherSettings { get; set; }
        = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///  List of servers we are allowed to send/pull requests to/from
    /// </summary>
    public IList<uSyncAllowedServer>  AllowedServers { get; set; }
        = new List<uSyncAllowedServer>();

    /// <summary>
    /// List of user groups that can access this server
    /// </summary>
    public Guid[] UserGroups { get; set; } = Array.Empty<Guid>();
}
