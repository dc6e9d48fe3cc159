/*
 * Registers the publishers with Umbraco: the collection builder is filled lazily with each
 * ISyncPubisher type the type loader finds, and the factory is added as a singleton.
 */
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.DependencyInjection;

namespace uSync.Publisher.Publishers;
internal static class PublishersBuilderExtension
{
    public static IUmbracoBuilder AddSyncPublishers(this IUmbracoBuilder builder)
    {
        builder.WithCollectionBuilder<SyncPublisherCollectionBuilder>()
            .Add(() => builder.TypeLoader.GetTypes<ISyncPubisher>());

        builder.Services.AddSingleton<SyncPublisherFactory>();

        return builder;
    }
}
