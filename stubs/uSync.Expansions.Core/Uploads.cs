// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): small helpers for file upload requests.
namespace uSync.Expansions.Core.Uploads;

/// <summary>Helpers for multipart (file upload) requests.</summary>
public static class MultipartRequestHelper
{
    public static bool IsMultipartContentType(string? contentType)
        => contentType?.Contains("multipart/", StringComparison.OrdinalIgnoreCase) == true;
}
