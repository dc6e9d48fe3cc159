// Stand-in for uSync.Core (uSync's core library): the dependency flags that the publisher sets on sync items.
namespace uSync.Core.Dependency;

/// <summary>Flags saying which related items travel with an item.</summary>
[Flags]
public enum DependencyFlags
{
    None = 0,
    IncludeChildren = 1 << 1,
    IncludeAncestors = 1 << 2,
    IncludeDependencies = 1 << 3,
    IncludeMedia = 1 << 4,
    IncludeLinked = 1 << 5,
    IncludeDataTypeViews = 1 << 6,
    Content = 1 << 7,
    PublishedContentOnly = 1 << 8,
    RootSyncOnly = 1 << 9,
    FullNodeCheck = 1 << 10,
}
