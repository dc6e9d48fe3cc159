using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using uSync.BackOffice;
using uSync.Publisher.Models;
using uSync.Publisher.Configuration;

using Umbraco.Extensions;

namespace uSync.Publisher.Controllers;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class SyncPublishServerCopyView
{
    public string? Alias { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }

}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class SyncPublishServerView
{
    /// <summary>
    /// Needed so the JSON serializer can create an empty view and then fill in its properties.
    /// </summary>
    public SyncPublishServerView()
    { }

    /// <summary>
    ///  Translate a configuration section server into a view 
    /// </summary>
    public SyncPublishServerView(SyncPublishServer server)
    {
        // most of these are for the UI. (the alias is for ease of use)
        // we are probably going to remove / change them over time
        // no there are ways of handling this on the UI.
        Id = server.Alias;
        // Id and Alias both carry the server alias.
        Alias = server.Alias;
        // Enabled reflects the push setting; pull has its own flag.
        Enabled = server.PushEnabled;
        PullEnabled = server.PullEnabled;
        Name = server.Name;
        Description = server.Description;
        Icon = server.Icon;
        SendSettings = server.SendSettings;
        Url = server.Url;  // maybe remove this (when signature checking is a thing)
        SortOrder = server.SortOrder;
        Publisher = server.Publisher;
        BaseUrl = server.BaseUrl;
        PublisherSettings = server.PublisherSettings;
        // ToList gives the view its own list instead of the config's collection.
        AllowedServers = server.AllowedServers.ToList();
        PublisherConfig = "";

        // Must run after PublisherSettings is assigned, because it rewrites that dictionary's
        // values in place.
        ConvertPublisherSettings();

    }

    /// <summary>
    ///  Handle some settings stored in the config file but requires some editing.
    /// </summary>
    private void ConvertPublisherSettings()
    {
        // publisher settings can be stored in different ways

        try
        {
            // Any exception below is swallowed, leaving the remaining settings as they were.
            if (PublisherSettings?.Keys is null) return;

            // basically all we are looking for here is any settings that ale
            // of a JsonElement, and therfore have been read back from the config
            // and then if that element is a known type need to be converte dback into
            // their original type, that way serializing them back out - there is 
            // no data loss.

            foreach (var key in PublisherSettings.Keys)
            {
                var setting = PublisherSettings[key];
                // Only values read back from configuration arrive as JsonElement; all other values
                // are left alone. Raw text "true" becomes the bool true, while text that does not
                // convert stays as an element.
                if (setting is JsonElement element)
                {
                    // only handle bools right now
                    var attempt = element.GetRawText().TryConvertTo<bool>();
                    if (attempt.Success)
                        PublisherSettings[key] = attempt.Result;
                }
            }
        }
        catch { }
    }

    public string? Id { get; set; }
    public string? Alias { get; set; }
    public bool Enabled { get; set; }
    public bool PullEnabled { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public string? Url { get; set; }

    public string? BaseUrl { get; set; }

    public int SortOrder { get; set; }

    public string? Publisher { get; set; }

    /// <summary>
    /// Stays null until set when built with the parameterless constructor.
    /// </summary>
    public IList<uSyncAllowedServer> AllowedServers { get; set; }

    public uSyncSendSettings? SendSettings { get; set; }

    /// <summary>
    ///  values provided by the publishing provider, that identify the remote 'endpoint'.
    /// </summary>
    public IDictionary<string, object?>? PublisherSettings { get; set; }

    /// <summary>
    ///  not used
    /// </summary>
    public string PublisherConfig { get; set; }
}
