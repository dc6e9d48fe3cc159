// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the items a pack covers and their dependencies, by the items' flags.
using System.Text.RegularExpressions;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;

using uSync.Core.Dependency;
using uSync.Core.Serialization;
using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;

namespace uSync.Expansions.Core.Services;

/// <summary>Expands sync items to every item they cover: with IncludeChildren all descendants, with IncludeAncestors the ancestors (ancestors first).</summary>
public class SyncItemService(IEntityService entityService, IDictionaryItemService dictionaryItemService)
{
    public async Task<IEnumerable<SyncItem>> GetAllItems(IEnumerable<SyncItem> items)
    {
        var all = new List<SyncItem>();
        foreach (var item in items)
        {
            if (item.Udi is not GuidUdi udi) continue;
            if (udi.EntityType == Constants.UdiEntityType.DictionaryItem)
            {
                await AddDictionaryItemsAsync(all, item, udi);
                continue;
            }

            var entity = entityService.Get(udi.Guid);
            if (entity is null) continue;

            if (item.Flags.HasFlag(DependencyFlags.IncludeAncestors))
            {
                var ancestorIds = entity.Path.Split(',').Select(int.Parse).Where(x => x > 0 && x != entity.Id);
                all.AddRange(ancestorIds.Select(x => entityService.Get(x)).OfType<IEntitySlim>().Select(x => ToItem(x, udi.EntityType, item.Flags)));
            }

            all.Add(ToItem(entity, udi.EntityType, item.Flags));

            if (item.Flags.HasFlag(DependencyFlags.IncludeChildren))
                all.AddRange(entityService.GetDescendants(entity.Id).OrderBy(x => x.Level).ThenBy(x => x.SortOrder).Select(x => ToItem(x, udi.EntityType, item.Flags)));
        }

        return all.DistinctBy(x => x.Udi).ToList();
    }

    /// <summary>A sync item for an entity of the site.</summary>
    public static SyncItem ToItem(IEntitySlim entity, string entityType, DependencyFlags flags)
        => new() { Name = entity.Name, Udi = Udi.Create(entityType, entity.Key), Flags = flags };

    private async Task AddDictionaryItemsAsync(List<SyncItem> all, SyncItem item, GuidUdi udi)
    {
        var dictionaryItem = await dictionaryItemService.GetAsync(udi.Guid);
        if (dictionaryItem is null) return;

        all.Add(new SyncItem { Name = dictionaryItem.ItemKey, Udi = udi, Flags = item.Flags });
        if (item.Flags.HasFlag(DependencyFlags.IncludeChildren))
        {
            var descendants = await dictionaryItemService.GetDescendantsAsync(udi.Guid);
            all.AddRange(descendants.Select(x => new SyncItem { Name = x.ItemKey, Udi = Udi.Create(Constants.UdiEntityType.DictionaryItem, x.Key), Flags = item.Flags }));
        }
    }
}

/// <summary>Adds the dependencies of a pack's items (with IncludeMedia: the media, and its folders, that a document's values point at) and saves the list in the pack folder.</summary>
public partial class SyncDependencyService(SyncItemService itemService, SyncPackFileService packFileService, IContentService contentService, IEntityService entityService)
{
    public async Task<SyncPackResponse> GetDependenciesAsync(SyncPackRequest request)
    {
        var items = (await packFileService.LoadSyncItemsAsync(request.Folder))?.ToList()
            ?? (await itemService.GetAllItems(request.Items)).ToList();

        var media = new List<SyncItem>();
        foreach (var item in items.Where(x => x.Flags.HasFlag(DependencyFlags.IncludeMedia) && x.Udi is GuidUdi { EntityType: Constants.UdiEntityType.Document }))
        {
            var content = contentService.GetById(((GuidUdi)item.Udi!).Guid);
            if (content is null) continue;

            var values = content.Properties.SelectMany(x => x.Values).SelectMany(x => new[] { x.EditedValue, x.PublishedValue });
            foreach (var key in values.SelectMany(x => FindKeys(SyncContentSerializerBase.ToText(x))).Distinct())
            {
                var entity = entityService.Get(key, UmbracoObjectTypes.Media);
                if (entity is null) continue;
                media.AddRange(await itemService.GetAllItems([new SyncItem { Udi = Udi.Create(Constants.UdiEntityType.Media, key), Flags = DependencyFlags.IncludeAncestors }]));
            }
        }

        items = items.Concat(media).DistinctBy(x => x.Udi).ToList();
        await packFileService.SaveSyncItemsAsync(request.Folder, items);

        return new SyncPackResponse { Id = request.Id, Success = true, Items = items, Total = items.Count, AllPagesProcessed = true };
    }

    /// <summary>The keys in a value: umb://media/{guid} UDIs and plain GUIDs (media picker values hold media keys).</summary>
    public static IEnumerable<Guid> FindKeys(string value)
        => UdiRegex().Matches(value).Select(x => Guid.ParseExact(x.Groups[1].Value, "N"))
            .Concat(GuidRegex().Matches(value).Select(x => Guid.Parse(x.Value)));

    [GeneratedRegex("umb://media/([0-9a-fA-F]{32})")]
    private static partial Regex UdiRegex();

    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex GuidRegex();
}
