// Stand-in for Jumoo.Processing.Core (the maker's processing library): processing strategies and their Umbraco collection.
using Umbraco.Cms.Core.Composing;

using Jumoo.Processing.Core.Processing.Interfaces;

namespace Jumoo.Processing.Core.Processing.Strategy;

/// <summary>A strategy: the actions (and their steps) a pipeline runs.</summary>
public interface IProcessingStrategy
{
    string Alias { get; }

    /// <summary>Can the bundle's user run this strategy.</summary>
    bool IsValid(IProcessingBundle bundle);

    /// <summary>The enabled actions for this bundle.</summary>
    List<IProcessingAction> GetActions(IProcessingBundle bundle);

    /// <summary>Removes anything the steps left behind once the pipeline has run.</summary>
    Task<bool> Clean(IProcessingBundle bundle);
}

/// <summary>Umbraco collection builder of the processing strategies.</summary>
public class ProcessingStrategyCollectionBuilder
    : LazyCollectionBuilderBase<ProcessingStrategyCollectionBuilder, ProcessingStrategyCollection, IProcessingStrategy>
{
    protected override ProcessingStrategyCollectionBuilder This => this;
}

/// <summary>The registered processing strategies.</summary>
public class ProcessingStrategyCollection(Func<IEnumerable<IProcessingStrategy>> items)
    : BuilderCollectionBase<IProcessingStrategy>(items)
{ }
