// Stand-in for uSync.Expansions.Core and uSync.Expansions.PublishedContent (the maker's shared add-on libraries): health-check mappers, the published-content serializer, settings writes and tree item managers.
using System.Text.Json.Nodes;
using System.Xml.Linq;

using Microsoft.Extensions.Hosting;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models;

using uSync.Core;
using uSync.Core.Serialization;
using uSync.Core.Sync;

namespace uSync.Expansions.Core.Services
{
    /// <summary>Checks the site's property editors against the add-ons' value mappers (issue 7).</summary>
    public class SyncExpansionsService
    {
        /// <summary>The property editors that have no mapper.</summary>
        public Task<IEnumerable<string>> CheckMappersAsync() => throw new NotImplementedException("issue 7");
    }
}

namespace uSync.Expansions.PublishedContent
{
    /// <summary>Serializes content with its published values, for remote browsing (issue 7).</summary>
    public class PublishedContentSerializer
    {
        public Task<SyncAttempt<XElement>> SerializeAsync(IContent item, SyncSerializerOptions options)
            => throw new NotImplementedException("issue 7");
    }
}

namespace uSync.Expansions.Core.Configuration
{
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
}

namespace uSync.Expansions.Core.ItemManagers
{
    /// <summary>Knows the items of one back-office tree.</summary>
    public interface ISyncItemManager
    {
        /// <summary>The tree aliases this manager knows.</summary>
        string[] Trees { get; }

        SyncTreeType GetTreeType(SyncTreeItem treeItem);

        SyncLocalItem? GetEntity(SyncTreeItem treeItem);
    }

    /// <summary>Builds the collection of item managers.</summary>
    public class SyncItemManagerCollectionBuilder
        : LazyCollectionBuilderBase<SyncItemManagerCollectionBuilder, SyncItemManagerCollection, ISyncItemManager>
    {
        protected override SyncItemManagerCollectionBuilder This => this;
    }

    /// <summary>The item managers of the add-ons.</summary>
    public class SyncItemManagerCollection(Func<IEnumerable<ISyncItemManager>> items)
        : BuilderCollectionBase<ISyncItemManager>(items)
    {
        public ISyncItemManager? GetByTreeAlias(string treeAlias)
            => this.FirstOrDefault(x => x.Trees.Contains(treeAlias, StringComparer.OrdinalIgnoreCase));
    }
}
