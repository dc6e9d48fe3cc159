namespace uSync.Publisher.Configuration;

/// <summary>
///  A server that this site can publish to or pull from (a row of uSyncPublisherServerConfig).
/// </summary>
public class SyncPublishServer
{
    public int Id { get; set; }
    public Guid Key { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = "icon-server";
    public string? Description { get; set; }
    public string? Message { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
    public bool PushEnabled { get; set; } = true;
    public bool PullEnabled { get; set; } = true;
    public int SortOrder { get; set; }
    public string Publisher { get; set; } = uSyncPublisher.DefaultPublisher;
    public uSyncSendSettings SendSettings { get; set; } = new();
    public IDictionary<string, object> PublisherSettings { get; set; } = new Dictionary<string, object>();
    public IEnumerable<uSyncAllowedServer> AllowedServers { get; set; } = [];
}

/// <summary>
///  What a send to a server includes; each value is "yes", "no", "user-yes" or "user-no"
///  (user- means the user may change it).
/// </summary>
public class uSyncSendSettings
{
    public string IncludeAncestors { get; set; } = "no";
    public string IncludeChildren { get; set; } = "user-yes";
    public string IncludeFiles { get; set; } = "no";
    public string IncludeMedia { get; set; } = "user-yes";
    public string IncludeLinked { get; set; } = "no";
    public string IncludeDependencies { get; set; } = "no";
    public string IncludeMediaFiles { get; set; } = "no";
    public string IncludeConfig { get; set; } = "yes";
    public string DeleteMissing { get; set; } = "user-yes";
    public string CreateRestorePoint { get; set; } = "no";
    public string Message { get; set; } = string.Empty;
    public bool IgnoreSortOrder { get; set; }
    public bool DetectRestorePoint { get; set; } = true;
    public bool HideAdvanced { get; set; } = true;
    public Guid[] UserGroups { get; set; } = [];
    public string[]? Groups { get; set; }
}

/// <summary>
///  Constant values shared by the publisher's strategies.
/// </summary>
public static class Constants
{
    /// <summary>
    ///  keys of the shared steps that start and end an import.
    /// </summary>
    public static class ProcessSteps
    {
        public const string Start = "import.start";
        public const string Complete = "import.end";
    }
}
