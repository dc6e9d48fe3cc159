// Stand-in for uSync.BackOffice (uSync's back-office library): the file service and the registration check that the publisher calls.
using Microsoft.Extensions.Hosting;

using Umbraco.Cms.Core.Extensions;

namespace uSync.BackOffice.Services;

/// <summary>File and folder helpers rooted at the site.</summary>
public interface ISyncFileService
{
    string GetAbsPath(string path);
    void CreateFolder(string folder);
    void CleanFolder(string folder);
}

/// <summary>File and folder helpers rooted at the site's content root.</summary>
public class SyncFileService(IHostEnvironment hostEnvironment) : ISyncFileService
{
    /// <summary>Absolute path of a site path ("~/..." or relative); absolute paths are returned as they are.</summary>
    public string GetAbsPath(string path)
        => Path.IsPathFullyQualified(path) ? path : hostEnvironment.MapPathContentRoot(path);

    public void CreateFolder(string folder) => Directory.CreateDirectory(GetAbsPath(folder));

    /// <summary>Remove a folder and everything in it (nothing happens if it is missing).</summary>
    public void CleanFolder(string folder)
    {
        var path = GetAbsPath(folder);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    public bool FileExists(string path) => File.Exists(GetAbsPath(path));

    public string LoadContent(string path) => File.ReadAllText(GetAbsPath(path));

    public void CreateFoldersForFile(string path)
    {
        var folder = Path.GetDirectoryName(GetAbsPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }

    public void SaveFile(string path, string content) => File.WriteAllText(GetAbsPath(path), content);
}

/// <summary>Helpers for service registration.</summary>
public static class uSyncServiceCollectionExtensions
{
    /// <summary>True when a service of the type is already registered.</summary>
    public static bool IsRegistered(this Microsoft.Extensions.DependencyInjection.IServiceCollection services, Type serviceType)
        => services.Any(x => x.ServiceType == serviceType);
}
