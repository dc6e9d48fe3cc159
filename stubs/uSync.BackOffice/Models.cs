// Stand-in for uSync.BackOffice (uSync's back-office library): the add-on contract and the progress summary.
namespace uSync.BackOffice.Models;

/// <summary>An add-on shown on the uSync dashboard.</summary>
public interface ISyncAddOn
{
    string Name { get; }
    string Version { get; }
    string Alias { get; }
    string Icon { get; }
    string View { get; }
    string DisplayName { get; }
    int SortOrder { get; }
}

/// <summary>Progress of one handler, sent to the client.</summary>
public class SyncProgressSummary
{
    public string? Name { get; set; }
    public string? Icon { get; set; }
    public string? Status { get; set; }
}
