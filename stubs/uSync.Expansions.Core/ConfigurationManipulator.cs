// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): writes settings into the site's appsettings.json.
using System.Text.Json.Nodes;

using Microsoft.Extensions.Hosting;

namespace uSync.Expansions.Core.Configuration;

/// <summary>Writes values into the site's appsettings.json.</summary>
public class uSyncConfigurationManipulator(IHostEnvironment hostEnvironment)
{
    /// <summary>Sets the value at the colon separated key (e.g. "uSync:Publisher:Settings:AppId"), creating sections as needed.</summary>
    public void SaveConfigValue(string key, object? value)
    {
        var file = Path.Combine(hostEnvironment.ContentRootPath, "appsettings.json");
        var root = (System.IO.File.Exists(file) ? JsonNode.Parse(System.IO.File.ReadAllText(file), documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true }) : null)?.AsObject() ?? [];

        var parts = key.Split(':');
        var node = root;
        foreach (var part in parts[..^1])
        {
            if (node[part] is not JsonObject child)
            {
                child = [];
                node[part] = child;
            }
            node = child;
        }

        node[parts[^1]] = JsonValue.Create(value);
        System.IO.File.WriteAllText(file, root.ToJsonString(new() { WriteIndented = true }));
    }
}
