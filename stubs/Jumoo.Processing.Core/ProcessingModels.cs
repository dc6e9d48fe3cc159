// Stand-in for Jumoo.Processing.Core (the maker's processing library): the plain action, step, request and response classes.
using Umbraco.Cms.Core;

using Jumoo.Processing.Core.Processing.Interfaces;

namespace Jumoo.Processing.Core.Processing.Models;

/// <summary>Base class for a processor's options.</summary>
public abstract class ProcessingOptions : IProcessingOptions
{ }

/// <summary>Where a request is within a strategy: the action, its page and sub-step.</summary>
public class ProcessingRequestAction
{
    public string Alias { get; set; } = string.Empty;

    public int Page { get; set; }

    public string? SubStep { get; set; }

    /// <summary>Copies an action, moving it on to the given sub-step.</summary>
    public static ProcessingRequestAction? Clone(ProcessingRequestAction? action, string? subStep)
        => action is null ? null : new ProcessingRequestAction
        {
            Alias = action.Alias,
            Page = action.Page,
            SubStep = subStep
        };
}

/// <summary>Base request passed to steps.</summary>
public class ProcessingRequest : IProcessingRequest
{
    public Guid Id { get; set; }

    public string? Strategy { get; set; }

    public string? User { get; set; }

    public string? ClientId { get; set; }

    public ProcessingRequestAction? Action { get; set; }
}

/// <summary>Asks the pipeline to carry on in the background (optionally at a scheduled time).</summary>
public class ProcessingBackgroundRequest
{
    public bool PostToBackground { get; set; }

    public string? ElementName { get; set; }

    public string? CompletedElement { get; set; }

    public DateTime? Schedule { get; set; }

    public string? Note { get; set; }
}

/// <summary>Base response of a processed request.</summary>
public class ProcessingResponse(Guid id, bool success) : IProcessingResponse
{
    public Guid Id { get; } = id;

    public bool Success { get; } = success;

    public string? Message { get; set; }

    public IProcessingOptions? Options { get; set; }

    public Dictionary<string, object>? Results { get; set; }

    public ProcessingRequestAction? Next { get; set; }

    public ProcessingBackgroundRequest? Background { get; set; }
}

/// <summary>Base answer of a step.</summary>
public class ProcessingStepResponse : IProcessingStepResponse
{
    public string? Message { get; set; }

    public IProcessingOptions? Options { get; set; }

    public Dictionary<string, object>? Results { get; set; }

    public ProcessingBackgroundRequest? Background { get; set; }

    public bool StepComplete { get; set; }

    public bool ResetPaging { get; set; }

    public string? NextSubStep { get; set; }

    public bool ProducedReport { get; set; }

    public bool HasChanges { get; set; }

    /// <inheritdoc/>
    public virtual IProcessingResponse ToResponse(IProcessingRequest request, bool success)
        => new ProcessingResponse(request.Id, success)
        {
            Message = Message,
            Options = Options,
            Results = Results,
            Next = ProcessingRequestAction.Clone(request.Action, NextSubStep),
            Background = Background
        };
}

/// <summary>The results gathered while a pipeline runs.</summary>
public class ProcessingResults
{
    public Dictionary<string, object> Results { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A step that runs a method of the strategy.</summary>
public class ProcessingStep(
    string alias,
    string? icon,
    string? name,
    Func<IProcessingBundle, Task<Attempt<IProcessingStepResponse>>> process) : IProcessingStep
{
    private readonly Func<IProcessingBundle, Task<Attempt<IProcessingStepResponse>>> _process = process;

    public ProcessingStep(string alias, Func<IProcessingBundle, Task<Attempt<IProcessingStepResponse>>> process)
        : this(alias, null, null, process)
    { }

    public string Alias { get; } = alias;

    public string? Icon { get; } = icon;

    public string? Name { get; } = name;

    public bool Enabled { get; set; } = true;

    /// <inheritdoc/>
    public Task<Attempt<IProcessingStepResponse>> Process(IProcessingBundle bundle) => _process(bundle);
}

/// <summary>An action made of steps, shown in the back office by its element.</summary>
public class ProcessingAction(string alias, string? elementName = null) : IProcessingAction
{
    public string Alias { get; } = alias;

    public string? ElementName { get; } = elementName;

    public bool Enabled { get; set; } = true;

    public Dictionary<string, object> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<IProcessingStep> Steps { get; set; } = [];
}

/// <summary>An action that runs another (child) pipeline with its own strategy and options.</summary>
public class ProcessingChildPipelineAction(string alias, string pipelineAlias, string strategy)
    : ProcessingAction(alias)
{
    public string PipelineAlias { get; } = pipelineAlias;

    public string Strategy { get; } = strategy;

    public IProcessingOptions? Options { get; set; }
}
