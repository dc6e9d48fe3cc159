// Stand-in for Jumoo.Processing.Core (the maker's processing library): registers the library's services with Umbraco.
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

using Jumoo.Processing.Core.Pipelines;
using Jumoo.Processing.Core.Processing.Strategy;

namespace Jumoo.Processing.Core.Processing;

/// <summary>Registers the processing library with Umbraco.</summary>
public static class ProcessingBuilderExtensions
{
    /// <summary>The collection builder of processing strategies.</summary>
    public static ProcessingStrategyCollectionBuilder ProcessingStrategies(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<ProcessingStrategyCollectionBuilder>();

    /// <summary>Adds the processing services (pipeline service and strategy collection), once.</summary>
    public static IUmbracoBuilder AddProcessingCore(this IUmbracoBuilder builder)
    {
        if (builder.Services.Any(x => x.ServiceType == typeof(IPipelineService))) return builder;

        builder.ProcessingStrategies();
        builder.Services.AddSingleton<IPipelineService, PipelineService>();
        return builder;
    }
}

/// <summary>Composes the processing library when Umbraco starts.</summary>
public class ProcessingComposer : IComposer
{
    /// <inheritdoc/>
    public void Compose(IUmbracoBuilder builder) => builder.AddProcessingCore();
}
