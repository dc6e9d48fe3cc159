// Stand-in for uSync.BackOffice (uSync's back-office library): the handler service and handler action kinds that the remote browser calls.
namespace uSync.BackOffice.SyncHandlers.Models;

/// <summary>What a handler is asked to do.</summary>
public enum HandlerActions
{
    None,
    Report,
    Import,
    Export
}

/// <summary>Finds the handler for an entity type in a handler set.</summary>
public class SyncHandlerService
{
    public ISyncHandler? GetHandler(string entityType, string handlerSet, HandlerActions action)
        => throw new NotImplementedException("issue 5");
}
