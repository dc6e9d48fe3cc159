/*
 * Converts between the stored server row and the in-memory server model. Plain fields are copied
 * one to one. The allowed servers, send settings and publisher settings are stored as JSON text,
 * and Map serializes and parses them with System.Text.Json. On reading, missing allowed servers
 * become an empty list and missing publisher settings become an empty dictionary, but send
 * settings can stay null.
 */
using System.Text.Json;

namespace uSync.Publisher.Configuration.Persistance.Mappings;

internal static class Map
{
    /// <summary>
    /// A null column gives default, which is null for these reference types; JSON text "null" does
    /// too, which is why ToModel adds ?? fallbacks after each call.
    /// </summary>
    internal static TObject? FromJson<TObject>(string? source)
        => source is null ? default : JsonSerializer.Deserialize<TObject>(source);

    internal static string ToJson<TObject>(TObject? source, bool isArray = false)
    {
        // A null value is written as "[]" or "{}" rather than null, so for example a null
        // AllowedServers with isArray true is stored as "[]" and reads back as an empty sequence.
        if (source is null) return isArray ? "[]" : "{}";
        return JsonSerializer.Serialize(source);
    }
}


/// <summary>
///  replacement for automapper to do mappings for the server config
/// </summary>
internal static class SyncPublishServerMappings
{
    public static SyncPublishServer? ToModel(this SyncPublishServerDto dto)
        => new()
        {
            Id = dto.Id,
            Key = dto.Key,

            Alias = dto.Alias,
            Url = dto.Url,
            BaseUrl = dto.BaseUrl,
            Name = dto.Name,
            Icon = dto.Icon,
            Description = dto.Description,
            Message = dto.Message,

            Publisher = dto.Publisher,

            PullEnabled = dto.PullEnabled,
            PushEnabled = dto.PushEnabled,

            SortOrder = dto.SortOrder,

            AllowedServers = Map.FromJson<IEnumerable<uSyncAllowedServer>>(dto.AllowedServers) ?? [],
            SendSettings = Map.FromJson<uSyncSendSettings>(dto.SendSettings),
            PublisherSettings = Map.FromJson<IDictionary<string, object>>(dto.PublisherSettings) ?? new Dictionary<string, object>()
        };


    /// <summary>
    /// BaseUrl is stored as an empty string when null, so a round trip turns a null BaseUrl into
    /// "".
    /// </summary>
    public static SyncPublishServerDto ToDto(this SyncPublishServer model)
        => new()
        {
            Id = model.Id,
            Key = model.Key,

            Alias = model.Alias,
            Url = model.Url,
            BaseUrl = model.BaseUrl ?? string.Empty,
            Name = model.Name,
            Icon = model.Icon,
            Description = model.Description,
            Message = model.Message,

            Publisher = model.Publisher,

            PushEnabled = model.PushEnabled,
            PullEnabled = model.PullEnabled,

            SortOrder = model.SortOrder,

            AllowedServers = Map.ToJson(model.AllowedServers, true),
            SendSettings = Map.ToJson(model.SendSettings, false),
            PublisherSettings = Map.ToJson(model.PublisherSettings, false)
        };
}
