// Stand-in for uSync.BackOffice (uSync's back-office library): the dictionary handler (a settings item: key, parent, item key, translations).
using System.Xml.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.BackOffice.Configuration;
using uSync.Core.Extensions;
using uSync.Core.Serialization;

namespace uSync.BackOffice.SyncHandlers.Handlers;

/// <summary>Exports, reports and imports dictionary items.</summary>
public class DictionaryHandler(IDictionaryItemService dictionaryItemService, ILanguageService languageService) : SyncHandlerBase
{
    public override string Alias => "DictionaryHandler";
    public override string EntityType => Constants.UdiEntityType.DictionaryItem;
    public override string Folder => "Dictionary";

    protected override async Task<XElement?> SerializeAsync(Guid key, HandlerSettings settings)
    {
        var item = await dictionaryItemService.GetAsync(key);
        if (item is null) return null;

        var level = 1;
        for (var parent = item.ParentId; parent is not null; level++)
            parent = (await dictionaryItemService.GetAsync(parent.Value))?.ParentId;

        return new XElement("Dictionary",
            new XAttribute("Key", item.Key),
            new XAttribute("Alias", item.ItemKey),
            new XAttribute("Level", level),
            new XElement("Info", new XElement("Parent", new XAttribute("Key", item.ParentId ?? Guid.Empty))),
            new XElement("Translations", item.Translations
                .OrderBy(x => x.LanguageIsoCode)
                .Select(x => new XElement("Translation", new XAttribute("Language", x.LanguageIsoCode), x.Value))));
    }

    protected override async Task DeserializeAsync(XElement node, HandlerSettings settings)
    {
        var key = node.GetKey();
        var parentKey = SyncContentSerializerBase.GetParentKey(node);
        var item = await dictionaryItemService.GetAsync(key);
        var isNew = item is null;
        item ??= new DictionaryItem(parentKey == Guid.Empty ? null : parentKey, node.Attribute("Alias")?.Value ?? string.Empty) { Key = key };
        item.ItemKey = node.Attribute("Alias")?.Value ?? item.ItemKey;

        foreach (var translation in node.Element("Translations")?.Elements("Translation") ?? [])
        {
            var language = await languageService.GetAsync(translation.Attribute("Language")?.Value ?? string.Empty);
            if (language is not null) item.AddOrUpdateDictionaryValue(language, translation.Value);
        }

        var attempt = isNew
            ? await dictionaryItemService.CreateAsync(item, Constants.Security.SuperUserKey)
            : await dictionaryItemService.UpdateAsync(item, Constants.Security.SuperUserKey);
        if (!attempt.Success) throw new InvalidOperationException($"Saving {item.ItemKey} failed: {attempt.Status}");
    }
}
