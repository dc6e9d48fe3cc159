// Stand-in for Jumoo.Processing.Core (the maker's processing library): the JSON helpers that the publisher calls.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jumoo.Processing.Core.Json;

/// <summary>Serialises to and from JSON (camelCase, enums as strings, case-insensitive reads).</summary>
public static class JsonExtensions
{
    private static readonly JsonSerializerOptions _options = CreateOptions(false);
    private static readonly JsonSerializerOptions _indentedOptions = CreateOptions(true);

    private static JsonSerializerOptions CreateOptions(bool indented)
        => new(JsonSerializerDefaults.Web)
        {
            WriteIndented = indented,
            Converters = { new JsonStringEnumConverter() }
        };

    /// <summary>The object as a JSON string.</summary>
    public static string SerializeJsonString(this object? value, bool indented = false)
        => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), indented ? _indentedOptions : _options);

    /// <summary>The JSON string as an object (default when empty).</summary>
    public static T? DeserializeJson<T>(this string? json)
        => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, _options);
}
