/*
 * Registers the publisher's processing strategies with Umbraco's strategy collection and adds the
 * processor that runs them. It returns the builder so that AdduSyncPublisher can keep chaining
 * registrations.
 */
using Umbraco.Cms.Core.DependencyInjection;
using uSync.Publisher.Strategies.Strategy.Background;
using uSync.Publisher.Strategies.Strategy.Interactive;
using Jumoo.Processing.Core.Processing.Strategy;
using Jumoo.Processing.Core.Processing;
using Umbraco.Cms.Core.Composing;
using uSync.Publisher.Strategies.Processor;
using Microsoft.Extensions.DependencyInjection;

namespace uSync.Publisher.Strategies
{
    internal static class PublisherStrategyBuilderExtension
    {
        public static IUmbracoBuilder AddPublisherStrategies(this IUmbracoBuilder builder)
        {
            // Six strategies are added: the four realtime ones plus background push and background
            // pull.
            builder.ProcessingStrategies()
                .Add<RealtimePullStrategy>()
                .Add<RealtimePushStrategy>()
                .Add<RealtimeSettingsPushStrategy>()
                .Add<RealtimeSettingsPullStrategy>()
                .Add<BackgroundPushStrategy>()
                .Add<BackgroundPullStrategy>();

            // A single processor instance is shared for the lifetime of the application.
            builder.Services.AddSingleton<PublisherProcessor>();

            return builder;
        }
    }
}
