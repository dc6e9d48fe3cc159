// Stand-in for uSync.Core (uSync's core library): the change type and the serializer attempt that the publisher reads.
namespace uSync.Core;

/// <summary>The kind of change an action reports for an item.</summary>
public enum ChangeType
{
    NoChange = 0,
    Create,
    Import,
    Export,
    Update,
    Delete,
    Fail
}

/// <summary>The outcome of a serializer call: success flag and the item produced.</summary>
public class SyncAttempt<TObject>
{
    public bool Success { get; init; }
    public TObject? Item { get; init; }
}
