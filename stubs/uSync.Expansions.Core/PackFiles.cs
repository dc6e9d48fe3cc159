// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the files of a pack folder (item list, key and file lists, zips).
using System.IO.Compression;

using uSync.Core.Extensions;
using uSync.Core.Sync;

namespace uSync.Expansions.Core.Physical;

/// <summary>Which folders of the site to hash or pack, and what to leave out.</summary>
public class SyncPackFileOptions
{
    public string RootFolder { get; set; } = string.Empty;
    public List<string> Folders { get; set; } = [];
    public List<string> Exclusions { get; set; } = [];
}

/// <summary>Reads and writes the files of a pack folder: items.json, media.json, file lists, and the zips that carry packs.</summary>
public class SyncPackFileService
{
    public const string ItemsFile = "items.json";

    public Task SaveSyncItemsAsync(string folder, IEnumerable<SyncItem> items) => SaveJsonAsync(folder, ItemsFile, items.ToList());

    /// <summary>The items saved in the pack folder, or null when none were saved.</summary>
    public Task<List<SyncItem>?> LoadSyncItemsAsync(string folder) => LoadJsonAsync<List<SyncItem>>(folder, ItemsFile);

    public Task SaveMediaKeysAsync(string folder, IEnumerable<Guid> keys) => SaveJsonAsync(folder, "media.json", keys.ToList());

    public Task SaveRequiredFilesAsync(string folder, string fileName, IEnumerable<string> files) => SaveJsonAsync(folder, fileName, files.ToList());

    /// <summary>Saves the stream as the file, unzips it into the file's folder and removes the zip; answers the folder.</summary>
    public async Task<string> UnpackStreamAsync(string file, Stream stream)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using (var target = File.Create(file))
            await stream.CopyToAsync(target);

        UnpackExport(file);
        return Path.GetDirectoryName(file)!;
    }

    /// <summary>Unzips a zip into its own folder (overwriting) and removes it; an empty file is just removed.</summary>
    public void UnpackExport(string packFile)
    {
        if (new FileInfo(packFile).Length > 0)
            ZipFile.ExtractToDirectory(packFile, Path.GetDirectoryName(packFile)!, true);
        File.Delete(packFile);
    }

    public static async Task SaveJsonAsync<TObject>(string folder, string fileName, TObject value)
    {
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, fileName), value!.SerializeJsonString());
    }

    public static async Task<TObject?> LoadJsonAsync<TObject>(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        return File.Exists(path) ? (await File.ReadAllTextAsync(path)).DeserializeJson<TObject>() : default;
    }
}
