/*
 * Builds the lazily resolved ISyncPublisher collection, and This returns the builder itself so
 * calls can be chained.
 */
using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Publishers;

public class SyncStepPublisherCollectionBuilder : LazyCollectionBuilderBase<SyncStepPublisherCollectionBuilder, SyncPublisherCollection, ISyncPublisher>
{
    protected override SyncStepPublisherCollectionBuilder This => this;
}
