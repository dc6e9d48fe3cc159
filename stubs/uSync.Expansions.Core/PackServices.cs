// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the pack engine's requests and services (the engine itself arrives with issue 5).
using uSync.BackOffice;
using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;

namespace uSync.Expansions.Core
{
    /// <summary>A request to the pack engine: the items, the folder the pack lives in and the page being worked on.</summary>
    public class SyncPackRequest
    {
        public Guid Id { get; set; }
        public string Folder { get; set; } = string.Empty;
        public string HandlerSet { get; set; } = string.Empty;
        public string HandlerGroup { get; set; } = string.Empty;
        public string HandlerFolder { get; set; } = string.Empty;
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public IEnumerable<SyncItem> Items { get; set; } = [];
        public SyncPackOptions Options { get; set; } = new();
        public SyncPackAttributes Attributes { get; set; } = new();
        public uSyncCallbacks? Callbacks { get; set; }
    }

    /// <summary>What the pack engine answers for a request.</summary>
    public class SyncPackResponse
    {
        public Guid Id { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public IEnumerable<SyncItem> Items { get; set; } = [];
        public IList<uSyncAction> Actions { get; set; } = [];
        public string NextFolder { get; set; } = string.Empty;
        public bool ResetPaging { get; set; }
        public bool AllPagesProcessed { get; set; }
        public int Total { get; set; }
        public Dictionary<string, object?> AdditionalData { get; set; } = [];
    }
}

namespace uSync.Expansions.Core.Physical
{
    /// <summary>Which folders of the site to hash or pack, and what to leave out.</summary>
    public class SyncPackFileOptions
    {
        public string RootFolder { get; set; } = string.Empty;
        public List<string> Folders { get; set; } = [];
        public List<string> Exclusions { get; set; } = [];
    }

    /// <summary>Reads and writes the files of a pack folder (issue 5).</summary>
    public class SyncPackFileService
    {
        public Task SaveSyncItemsAsync(string folder, IEnumerable<SyncItem> items) => throw new NotImplementedException("issue 5");

        public Task SaveMediaKeysAsync(string folder, IEnumerable<Guid> keys) => throw new NotImplementedException("issue 5");

        public Task SaveRequiredFilesAsync(string folder, string fileName, IEnumerable<string> files) => throw new NotImplementedException("issue 5");

        public Task<string> UnpackStreamAsync(string file, Stream stream) => throw new NotImplementedException("issue 5");

        public void UnpackExport(string packFile) => throw new NotImplementedException("issue 5");
    }
}

namespace uSync.Expansions.Core.Services
{
    /// <summary>Expands a set of sync items to every item they cover (issue 5).</summary>
    public class SyncItemService
    {
        public Task<IEnumerable<SyncItem>> GetAllItems(IEnumerable<SyncItem> items) => throw new NotImplementedException("issue 5");
    }

    /// <summary>Works out the dependencies of the items in a pack request (issue 5).</summary>
    public class SyncDependencyService
    {
        public Task<SyncPackResponse> GetDependenciesAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
    }

    /// <summary>The pack engine: exports, zips, reports and imports packs (issue 5).</summary>
    public class SyncPackService
    {
        public Task<SyncPackResponse> ExportItemsAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> GenerateFileHashAsync(SyncPackRequest request, SyncPackFileOptions fileOptions) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> GenerateSystemFileHashAsync(SyncPackRequest request, SyncPackFileOptions fileOptions) => throw new NotImplementedException("issue 5");
        public Task<IEnumerable<Guid>> GetMediaKeysAsync(string folder) => throw new NotImplementedException("issue 5");
        public Task<IEnumerable<string>> GetInlineMediaFilesAsync(string folder) => throw new NotImplementedException("issue 5");
        public Task<IEnumerable<string>> GetRequiredWebsiteFileNames(string folder) => throw new NotImplementedException("issue 5");
        public Task<IEnumerable<string>> GetRequiredSystemFileNames(string folder) => throw new NotImplementedException("issue 5");
        public IEnumerable<string> GetHandlerFolders(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public MemoryStream PackExport(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<MemoryStream> PackMediaAsync(SyncPackRequest request, IEnumerable<Guid> keys) => throw new NotImplementedException("issue 5");
        public Task<MemoryStream> PackInlineMediaAsync(SyncPackRequest request, IEnumerable<string> files) => throw new NotImplementedException("issue 5");
        public MemoryStream PackWebsiteFiles(SyncPackRequest request, IEnumerable<string> files) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ReportChangesAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ReportWebsiteFileChangesAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ReportSystemChangesAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> GetReportActionsAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ImportMediaAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ImportWebsiteFiles(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ImportItemsAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> ImportFinalizeAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task<SyncPackResponse> GetImportResultsAsync(SyncPackRequest request) => throw new NotImplementedException("issue 5");
        public Task CleanReportedFolderAsync(string folder) => throw new NotImplementedException("issue 5");
    }
}
