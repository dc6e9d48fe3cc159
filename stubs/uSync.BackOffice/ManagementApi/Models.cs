// Stand-in for uSync.Backoffice.Management.Api (uSync's management API library): the action view it returns.
namespace uSync.Backoffice.Management.Api.Models;

/// <summary>An action as the management API returns it.</summary>
public class uSyncActionView
{
    public Guid Key { get; set; }
    public string? Name { get; set; }
    public string? ItemType { get; set; }
    public string Change { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Message { get; set; }
}
