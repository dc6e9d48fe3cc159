// Stand-in for uSync.BackOffice (uSync's back-office library): the handler set settings bound from configuration.
namespace uSync.BackOffice.Configuration;

/// <summary>Settings of a handler set (bound from configuration, e.g. uSync:Publisher:Handlers).</summary>
public class uSyncHandlerSetSettings
{
    public string[] DisabledHandlers { get; set; } = [];
    public HandlerSettings HandlerDefaults { get; set; } = new();
}

/// <summary>Settings of one handler.</summary>
public class HandlerSettings
{
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
