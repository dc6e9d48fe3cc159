// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the tree item managers.
using Umbraco.Cms.Core.Composing;

using uSync.Core.Sync;

namespace uSync.Expansions.Core.ItemManagers;

/// <summary>Knows the items of one back-office tree.</summary>
public interface ISyncItemManager
{
    /// <summary>The tree aliases this manager knows.</summary>
    string[] Trees { get; }

    SyncTreeType GetTreeType(SyncTreeItem treeItem);

    SyncLocalItem? GetEntity(SyncTreeItem treeItem);
}

/// <summary>Builds the collection of item managers.</summary>
public class SyncItemManagerCollectionBuilder
    : LazyCollectionBuilderBase<SyncItemManagerCollectionBuilder, SyncItemManagerCollection, ISyncItemManager>
{
    protected override SyncItemManagerCollectionBuilder This => this;
}

/// <summary>The item managers of the add-ons.</summary>
public class SyncItemManagerCollection(Func<IEnumerable<ISyncItemManager>> items)
    : BuilderCollectionBase<ISyncItemManager>(items)
{
    public ISyncItemManager? GetByTreeAlias(string treeAlias)
        => this.FirstOrDefault(x => x.Trees.Contains(treeAlias, StringComparer.OrdinalIgnoreCase));
}
