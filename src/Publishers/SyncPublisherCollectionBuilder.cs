/*
 * Lazy builder that fills the publisher collection from the type providers added at registration.
 */
using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Publishers;

public class SyncPublisherCollectionBuilder
    : LazyCollectionBuilderBase<SyncPublisherCollectionBuilder, SyncPublisherCollection, ISyncPubisher>
{
    protected override SyncPublisherCollectionBuilder This => this;

}
