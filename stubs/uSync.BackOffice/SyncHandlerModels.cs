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
public class SyncHandlerService(SyncHandlerFactory handlerFactory)
{
    public ISyncHandler? GetHandler(string entityType, string handlerSet, HandlerActions action)
        => handlerFactory.GetValidHandlerByEntityType(entityType, new SyncHandlerOptions { Set = handlerSet });
}
