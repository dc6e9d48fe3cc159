// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): small helpers (settings values, the current user, entity types, errors, uploads, progress).
using System.Net;
using System.Text.Json;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;
using Umbraco.Extensions;

using uSync.Core.Sync;

namespace uSync.Expansions.Core.Extensions
{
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
}

namespace uSync.Expansions.Core.Authorization
{
    /// <summary>Answers questions about the current back-office user.</summary>
    public interface IuSyncAccessHelper
    {
        Task<IUser?> GetUser();

        /// <summary>True when the current user's groups grant the permission.</summary>
        Task<bool> IsAuthorized(string permission);
    }

    /// <summary>Reads the current back-office user from Umbraco's security accessor.</summary>
    public class uSyncAccessHelper(IBackOfficeSecurityAccessor securityAccessor) : IuSyncAccessHelper
    {
        public Task<IUser?> GetUser() => Task.FromResult(securityAccessor.BackOfficeSecurity?.CurrentUser);

        public async Task<bool> IsAuthorized(string permission)
        {
            var user = await GetUser();
            return user?.Groups.Any(x => x.Permissions.Contains(permission)) == true;
        }
    }
}

namespace uSync.Expansions.Core.Helpers
{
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
}

namespace uSync.Expansions.Core.Models
{
    /// <summary>How far through its steps an action is.</summary>
    public class SyncStepsProgress
    {
        public string CurrentStepName { get; set; } = string.Empty;
        public int CurrentStepIndex { get; set; }
        public int StepCount { get; set; }
    }
}

namespace uSync.Expansions.Core
{
    /// <summary>An error as the back office shows it.</summary>
    public class SyncErrorView
    {
        public string Message { get; set; } = string.Empty;
        public string? ExceptionMessage { get; set; }
    }

    /// <summary>Well-known values shared by the add-ons.</summary>
    public static class uSyncExpansions
    {
        public static class Conventions
        {
            /// <summary>The site folders that hold uSync and website files.</summary>
            public static readonly string[] KnownFolders = ["~/uSync", "~/Views", "~/wwwroot/css", "~/wwwroot/scripts"];

            /// <summary>The folders that always count as system (setup) files.</summary>
            public static readonly string[] KnownSystemFolders = ["~/App_Plugins"];
        }

        public static class Queue
        {
            /// <summary>The schedule date that means "as soon as possible".</summary>
            public static readonly DateTime ScheduledMinDate = DateTime.MinValue;
        }
    }
}

namespace uSync.Expansions.Core.Errors
{
    /// <summary>A remote site answered a call with an error.</summary>
    public class SyncRemoteException(string message, string exceptionMessage, string path, HttpStatusCode statusCode)
        : Exception($"{message} ({path} {(int)statusCode}) {exceptionMessage}")
    {
        public string RemoteMessage { get; } = message;
        public string ExceptionMessage { get; } = exceptionMessage;
        public string Path { get; } = path;
        public HttpStatusCode StatusCode { get; } = statusCode;
    }
}

namespace uSync.Expansions.Core.Uploads
{
    /// <summary>Helpers for multipart (file upload) requests.</summary>
    public static class MultipartRequestHelper
    {
        public static bool IsMultipartContentType(string? contentType)
            => contentType?.Contains("multipart/", StringComparison.OrdinalIgnoreCase) == true;
    }
}
