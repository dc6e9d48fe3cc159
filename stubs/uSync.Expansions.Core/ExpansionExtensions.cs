// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): small helpers on settings values, sync items and Udis.
using System.Text.Json;

using Umbraco.Cms.Core;
using Umbraco.Extensions;

using uSync.Core.Sync;

namespace uSync.Expansions.Core.Extensions;

/// <summary>Helpers on settings dictionaries, sync items and users.</summary>
public static class uSyncExpansionExtensions
{
    /// <summary>The value for the key converted to <typeparamref name="TResult"/>, or the default when missing or not convertible.</summary>
    public static TResult ValueOrDefault<TValue, TResult>(this IDictionary<string, TValue>? values, string key, TResult defaultValue)
    {
        if (values is null || !values.TryGetValue(key, out var value) || value is null) return defaultValue;
        if (value is TResult result) return result;

        object raw = value is JsonElement element
            ? (element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText())
            : value;

        var attempt = raw.TryConvertTo<TResult>();
        return attempt.Success && attempt.Result is not null ? attempt.Result : defaultValue;
    }

    public static bool IsContent(this Udi udi) => udi.EntityType == Constants.UdiEntityType.Document;

    public static bool IsDictionary(this Udi udi) => udi.EntityType == Constants.UdiEntityType.DictionaryItem;

    /// <summary>The Udi of the first item (the one the user started from).</summary>
    public static Udi? GetPrimaryItem(this IEnumerable<SyncItem>? items)
        => items?.FirstOrDefault()?.Udi;
}
