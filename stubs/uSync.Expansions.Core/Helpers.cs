// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): small helpers on the back office's entity types.
namespace uSync.Expansions.Core.Helpers;

/// <summary>Maps the entity types the back office uses to uSync's Udi entity types.</summary>
public static class uSyncEntityTypeHelper
{
    private static readonly string[] _fileEntityTypes = ["stylesheet", "script", "partial-view", "template", "static-file"];

    /// <summary>Back-office entity type to the Udi entity type ("document-root" is "document", "media-type-folder" is "media-type-container").</summary>
    public static string ConvertClientEntityType(string entityType)
    {
        if (entityType.EndsWith("-root")) return entityType[..^"-root".Length];
        if (entityType.EndsWith("-folder")) return entityType[..^"-folder".Length] + "-container";
        return entityType;
    }

    /// <summary>A Udi string from the back office ("umb://document-root/…") with its entity type converted.</summary>
    public static string CleanClientUdi(string udi)
    {
        const string prefix = "umb://";
        if (!udi.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return udi;

        var parts = udi[prefix.Length..].Split('/', 2);
        return parts.Length == 2 ? $"{prefix}{ConvertClientEntityType(parts[0])}/{parts[1]}" : udi;
    }

    /// <summary>True for entity types that live on disk rather than in the database.</summary>
    public static bool IsFileEntity(string entityType) => _fileEntityTypes.Contains(entityType);
}
