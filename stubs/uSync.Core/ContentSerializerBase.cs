// Stand-in for uSync.Core (uSync's core library): the XML form shared by the document and media serializers (key, name, parent, type, property values).
using System.Globalization;
using System.Xml.Linq;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

namespace uSync.Core.Serialization;

/// <summary>Writes and reads the plain XML of a document or media item.</summary>
public abstract class SyncContentSerializerBase(IEntityService entityService)
{
    /// <summary>The item's XML: key, name and level as attributes, parent, type and sort order in Info, raw property values in Properties.</summary>
    protected XElement SerializeBase(IContentBase item, string nodeName, UmbracoObjectTypes objectType, Func<IPropertyValue, object?> value)
    {
        var parentKey = item.ParentId > 0 ? entityService.GetKey(item.ParentId, objectType).Result : Guid.Empty;
        var properties = new XElement("Properties");
        foreach (var property in item.Properties.OrderBy(x => x.Alias))
        {
            foreach (var propertyValue in property.Values.OrderBy(x => x.Culture).ThenBy(x => x.Segment))
            {
                var text = ToText(value(propertyValue));
                if (string.IsNullOrEmpty(text)) continue;
                var element = new XElement("Value", new XAttribute("Alias", property.Alias), text);
                if (propertyValue.Culture is not null) element.Add(new XAttribute("Culture", propertyValue.Culture));
                if (propertyValue.Segment is not null) element.Add(new XAttribute("Segment", propertyValue.Segment));
                properties.Add(element);
            }
        }

        return new XElement(nodeName,
            new XAttribute("Key", item.Key),
            new XAttribute("Alias", item.Name ?? string.Empty),
            new XAttribute("Level", item.Level),
            new XElement("Info",
                new XElement("Parent", new XAttribute("Key", parentKey)),
                new XElement("ContentType", item.ContentType.Alias),
                new XElement("SortOrder", item.SortOrder)),
            properties);
    }

    /// <summary>A stored value as text (numbers and dates in the invariant culture).</summary>
    public static string ToText(object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>The key of the parent named in the XML (Guid.Empty at the root).</summary>
    public static Guid GetParentKey(XElement node)
        => Guid.TryParse(node.Element("Info")?.Element("Parent")?.Attribute("Key")?.Value, out var key) ? key : Guid.Empty;

    /// <summary>Sets the XML's property values on the item; values the XML lacks are cleared.</summary>
    public static void DeserializeProperties(IContentBase item, XElement node)
    {
        foreach (var property in item.Properties)
        {
            foreach (var value in property.Values.ToList())
                item.SetValue(property.Alias, null, value.Culture, value.Segment);
        }

        foreach (var value in node.Element("Properties")?.Elements("Value") ?? [])
        {
            var alias = value.Attribute("Alias")?.Value ?? string.Empty;
            if (item.HasProperty(alias))
                item.SetValue(alias, value.Value, value.Attribute("Culture")?.Value, value.Attribute("Segment")?.Value);
        }
    }
}
