// Stand-in for uSync.Expansions.PublishedContent (the maker's add-on for content): the serializer and handler that move documents with their published values and state.
using System.Xml.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.BackOffice.Configuration;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;
using uSync.Core.Extensions;
using uSync.Core.Serialization;

namespace uSync.Expansions.PublishedContent;

/// <summary>Serializes a document: key, name, parent, level, type, sort order, published state and its values (the published ones when it is published).</summary>
public class PublishedContentSerializer(IEntityService entityService) : SyncContentSerializerBase(entityService)
{
    public Task<SyncAttempt<XElement>> SerializeAsync(IContent item, SyncSerializerOptions options)
    {
        var node = SerializeBase(item, "Content", UmbracoObjectTypes.Document, x => item.Published ? x.PublishedValue : x.EditedValue);
        node.Element("Info")!.Add(new XElement("Published", item.Published));
        return Task.FromResult(new SyncAttempt<XElement> { Success = true, Item = node });
    }
}

/// <summary>The document handler of the publisher's handler set (which disables uSync's ContentHandler): saves, then publishes or unpublishes as the source was.</summary>
public class PublishedContentHandler(IContentService contentService, PublishedContentSerializer serializer) : SyncHandlerBase
{
    public override string Alias => "PublishedContentHandler";
    public override string EntityType => "document";
    public override string Folder => "Content";

    protected override async Task<XElement?> SerializeAsync(Guid key, HandlerSettings settings)
    {
        var item = contentService.GetById(key);
        return item is null ? null : (await serializer.SerializeAsync(item, new SyncSerializerOptions(settings.Settings))).Item;
    }

    protected override Task DeserializeAsync(XElement node, HandlerSettings settings)
    {
        var key = node.GetKey();
        var name = node.Attribute("Alias")?.Value ?? string.Empty;
        var parentKey = SyncContentSerializerBase.GetParentKey(node);
        var parentId = parentKey == Guid.Empty ? Constants.System.Root
            : contentService.GetById(parentKey)?.Id ?? throw new InvalidOperationException($"The parent {parentKey} of {name} is missing");

        var item = contentService.GetById(key);
        if (item is null)
        {
            item = contentService.Create(name, parentId, node.Element("Info")?.Element("ContentType")?.Value ?? string.Empty);
            item.Key = key;
        }
        else
        {
            if (item.ParentId != parentId) contentService.Move(item, parentId);
            item.Name = name;
        }

        SyncContentSerializerBase.DeserializeProperties(item, node);
        var saved = contentService.Save(item, Constants.Security.SuperUserId);
        if (!saved.Success) throw new InvalidOperationException($"Saving {name} failed: {saved.Result}");

        if (node.Element("Info")?.Element("Published")?.Value == "true")
        {
            var published = contentService.Publish(item, ["*"], Constants.Security.SuperUserId);
            if (!published.Success) throw new InvalidOperationException($"Publishing {name} failed: {published.Result}");
        }
        else if (item.Published)
        {
            contentService.Unpublish(item, "*", Constants.Security.SuperUserId);
        }

        return Task.CompletedTask;
    }
}
