// Stand-in for uSync.Core (uSync's core library): the JSON, XML and sync item helpers that the publisher calls.
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

using Umbraco.Cms.Infrastructure.Serialization;

using uSync.Core.Dependency;
using uSync.Core.Sync;

namespace uSync.Core.Extensions;

/// <summary>JSON helpers (System.Text.Json, camelCase, case-insensitive reads, enums as strings, UDIs as strings).</summary>
public static class JsonExtensions
{
    private static readonly JsonSerializerOptions _options = CreateOptions(false);
    private static readonly JsonSerializerOptions _indentedOptions = CreateOptions(true);

    private static JsonSerializerOptions CreateOptions(bool indent)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = indent };
        options.Converters.Add(new JsonStringEnumConverter());
        options.Converters.Add(new JsonUdiConverter());
        options.Converters.Add(new JsonUdiRangeConverter());
        return options;
    }

    /// <summary>Deserialize a JSON string to an object.</summary>
    public static TObject? DeserializeJson<TObject>(this string json)
        => JsonSerializer.Deserialize<TObject>(json, _options);

    /// <summary>Try to deserialize a JSON string, false when it is not valid JSON for the type.</summary>
    public static bool TryDeserialize<TObject>(this string json, [MaybeNullWhen(false)] out TObject result)
    {
        try
        {
            result = JsonSerializer.Deserialize<TObject>(json, _options);
            return result is not null;
        }
        catch (JsonException)
        {
            result = default;
            return false;
        }
    }

    /// <summary>Serialize an object to a JSON string.</summary>
    public static string SerializeJsonString(this object item, bool indent = true)
        => JsonSerializer.Serialize(item, item.GetType(), indent ? _indentedOptions : _options);
}

/// <summary>XML helpers for serialized items.</summary>
public static class XElementExtensions
{
    /// <summary>The item's key (the Key attribute), or Guid.Empty.</summary>
    public static Guid GetKey(this XElement node)
        => Guid.TryParse(node.Attribute("Key")?.Value, out var key) ? key : Guid.Empty;
}

/// <summary>Helpers on lists of sync items.</summary>
public static class SyncItemExtensions
{
    /// <summary>Add the flags to every item.</summary>
    public static void AppendFlagsToAll(this IEnumerable<SyncItem> items, DependencyFlags flags)
    {
        foreach (var item in items) item.Flags |= flags;
    }
}
