using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

namespace uSync.Publisher;

/// <summary>
///  Adds uSync.Publisher to the site when Umbraco composes it.
/// </summary>
public class uSyncPublisherComposer : IComposer
{
    /// <inheritdoc/>
    public void Compose(IUmbracoBuilder builder)
        => builder.AdduSyncPublisher();
}
