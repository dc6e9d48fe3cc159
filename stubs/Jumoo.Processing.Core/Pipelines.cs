// Stand-in for Jumoo.Processing.Core (the maker's processing library): the pipeline, its state and the base of pipeline processors.
using System.Reflection;

using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

namespace Jumoo.Processing.Core.Pipelines.Models;

/// <summary>Where a pipeline is in its life.</summary>
public enum PipelineStatus
{
    Created,
    Completed,
    Failed,

    /// <summary>Some steps have run; more remain.</summary>
    Processing,

    /// <summary>Posted to the background runner, waiting for its schedule.</summary>
    Scheduled,

    /// <summary>Posted to the background runner, running by itself.</summary>
    Background
}

/// <summary>The running state of a pipeline.</summary>
public class PipelineState
{
    public PipelineStatus Status { get; set; }

    /// <summary>The request for the step that runs next.</summary>
    public IProcessingRequest? CurrentRequest { get; set; }

    /// <summary>Index (in its action's steps) of the step that runs next.</summary>
    public int StepIndex { get; set; }

    /// <summary>Alias of the step that runs next.</summary>
    public string? Step { get; set; }

    /// <summary>The last step's message.</summary>
    public string? Message { get; set; }

    /// <summary>When a background pipeline carries on (null: at once).</summary>
    public DateTime? Schedule { get; set; }
}

/// <summary>A pipeline: a strategy run by a processor, with its options, state and results.</summary>
public interface IPipeline
{
    Guid Id { get; set; }

    /// <summary>Alias of the processor that made the pipeline.</summary>
    string Alias { get; set; }

    string Strategy { get; set; }

    PipelineState State { get; set; }

    IProcessingOptions? Options { get; set; }

    ProcessingResults? Results { get; set; }
}

/// <summary>Base pipeline (processors may subclass it).</summary>
public class Pipeline : IPipeline
{
    public Guid Id { get; set; }

    public string Alias { get; set; } = string.Empty;

    public string Strategy { get; set; } = string.Empty;

    public PipelineState State { get; set; } = new();

    public IProcessingOptions? Options { get; set; }

    public ProcessingResults? Results { get; set; } = new();
}

/// <summary>Names the pipeline processor (the alias pipelines are created with).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class PipelineProcessorAttribute(string alias) : Attribute
{
    public string Alias { get; } = alias;
}

/// <summary>Base of a pipeline processor: creates pipelines for its strategies and shapes their options and results.</summary>
public abstract class PipelineProcessorBase
{
    /// <summary>The alias from the PipelineProcessor attribute (or the type name).</summary>
    public string Alias
        => GetType().GetCustomAttribute<PipelineProcessorAttribute>()?.Alias ?? GetType().Name;

    /// <summary>The strategies this processor can run.</summary>
    public abstract string[] Strategies { get; }

    /// <summary>Creates a new pipeline for the strategy.</summary>
    public abstract Task<IPipeline> Create(string strategy);

    /// <summary>Folds a step's response into the pipeline (its results are merged into the pipeline's).</summary>
    public virtual Task<IPipeline> ProcessResults(IPipeline pipeline, IProcessingResponse response)
    {
        pipeline.Results ??= new();
        foreach (var (key, value) in response.Results ?? [])
        {
            if (value is not null) pipeline.Results.Results[key] = value;
        }

        return Task.FromResult(pipeline);
    }

    /// <summary>Completes the options chosen in the back office.</summary>
    public virtual Task<IProcessingOptions> UpdateOptions(IProcessingOptions processingOptions)
        => Task.FromResult(processingOptions);
}
