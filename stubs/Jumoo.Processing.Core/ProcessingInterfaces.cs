// Stand-in for Jumoo.Processing.Core (the maker's processing library): the interfaces of strategies' actions, steps, requests and responses.
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.Membership;

using Jumoo.Processing.Core.Processing.Models;

namespace Jumoo.Processing.Core.Processing.Interfaces;

/// <summary>Options that describe what a pipeline works on (each processor has its own subclass).</summary>
public interface IProcessingOptions
{ }

/// <summary>The request a pipeline passes to the step it is running.</summary>
public interface IProcessingRequest
{
    Guid Id { get; set; }

    string? Strategy { get; set; }

    string? User { get; set; }

    string? ClientId { get; set; }

    /// <summary>The action, page and sub-step being run.</summary>
    ProcessingRequestAction? Action { get; set; }
}

/// <summary>What the pipeline gets back after running a step.</summary>
public interface IProcessingResponse
{
    Guid Id { get; }

    bool Success { get; }

    string? Message { get; set; }

    IProcessingOptions? Options { get; set; }

    Dictionary<string, object>? Results { get; set; }

    /// <summary>The action (page / sub-step) to run next, when the step is not complete.</summary>
    ProcessingRequestAction? Next { get; set; }

    ProcessingBackgroundRequest? Background { get; set; }
}

/// <summary>What a step returns.</summary>
public interface IProcessingStepResponse
{
    string? Message { get; set; }

    bool StepComplete { get; set; }

    bool ResetPaging { get; set; }

    string? NextSubStep { get; set; }

    Dictionary<string, object>? Results { get; set; }

    ProcessingBackgroundRequest? Background { get; set; }

    /// <summary>Turns the step's answer into the response for the request.</summary>
    IProcessingResponse ToResponse(IProcessingRequest request, bool success);
}

/// <summary>All a step gets to work with: the request, the pipeline options and the user.</summary>
public interface IProcessingBundle
{
    IProcessingRequest Request { get; }

    IProcessingOptions? Options { get; }

    IUser? User { get; }
}

/// <summary>A single step of an action.</summary>
public interface IProcessingStep
{
    string Alias { get; }

    string? Icon { get; }

    string? Name { get; }

    bool Enabled { get; set; }

    /// <summary>Runs the step.</summary>
    Task<Attempt<IProcessingStepResponse>> Process(IProcessingBundle bundle);
}

/// <summary>An action of a strategy: a list of steps (and optionally a back-office element).</summary>
public interface IProcessingAction
{
    string Alias { get; }

    string? ElementName { get; }

    bool Enabled { get; set; }

    Dictionary<string, object> Properties { get; }

    List<IProcessingStep> Steps { get; set; }
}
