// Stand-in for Jumoo.Processing.Core (the maker's processing library): the service that creates, updates, reads and runs pipelines.
using System.Collections.Concurrent;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models.Membership;

using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;
using Jumoo.Processing.Core.Processing.Strategy;

namespace Jumoo.Processing.Core.Pipelines;

/// <summary>What a new pipeline is made from.</summary>
public class CreatePipelineOptions
{
    /// <summary>Alias of the pipeline processor.</summary>
    public string Alias { get; set; } = string.Empty;

    public string Strategy { get; set; } = string.Empty;

    /// <summary>Run inside another pipeline (e.g. on the remote site).</summary>
    public bool AsAChildPipeline { get; set; }

    public IUser? User { get; set; }
}

/// <summary>Creates, updates, reads and runs pipelines.</summary>
public interface IPipelineService
{
    Task<IPipeline> CreatePipeline(CreatePipelineOptions options);

    Task<IPipeline> UpdateOptions(Guid id, IProcessingOptions options, IUser? user);

    Task<IPipeline?> GetPipeline(Guid id, IUser? user);

    /// <summary>Runs the pipeline's next step, reporting progress to the client.</summary>
    Task<IPipeline> Process(Guid id, IUser? user, string clientId);
}

/// <summary>The pipeline engine: keeps pipelines in memory and runs their strategy a step at a time.</summary>
internal class PipelineService(
    TypeLoader typeLoader,
    IServiceScopeFactory scopeFactory,
    ProcessingStrategyCollection strategies,
    ILogger<PipelineService> logger) : IPipelineService
{
    private readonly ConcurrentDictionary<Guid, IPipeline> _pipelines = new();
    private Dictionary<string, Type>? _processors;

    public async Task<IPipeline> CreatePipeline(CreatePipelineOptions options)
    {
        using var scope = scopeFactory.CreateScope();
        var processor = GetProcessor(scope, options.Alias);
        _ = GetStrategy(options.Strategy);

        var pipeline = await processor.Create(options.Strategy);
        pipeline.Id = Guid.NewGuid();
        pipeline.State ??= new();
        pipeline.State.CurrentRequest ??= new ProcessingRequest { Strategy = options.Strategy };

        // the request id names the pipeline's pack folder: it stays the same for every step.
        if (pipeline.State.CurrentRequest.Id == Guid.Empty) pipeline.State.CurrentRequest.Id = pipeline.Id;

        _pipelines[pipeline.Id] = pipeline;
        return pipeline;
    }

    public async Task<IPipeline> UpdateOptions(Guid id, IProcessingOptions options, IUser? user)
    {
        var pipeline = Find(id);
        using var scope = scopeFactory.CreateScope();
        pipeline.Options = await GetProcessor(scope, pipeline.Alias).UpdateOptions(options);
        return pipeline;
    }

    public Task<IPipeline?> GetPipeline(Guid id, IUser? user)
        => Task.FromResult(_pipelines.GetValueOrDefault(id));

    public async Task<IPipeline> Process(Guid id, IUser? user, string clientId)
    {
        var pipeline = Find(id);
        return pipeline.State.Status is PipelineStatus.Created or PipelineStatus.Processing
            ? await RunStep(pipeline, user, clientId)
            : pipeline;
    }

    /// <summary>Runs the pipeline's current step and moves it on (next page, sub-step, step or action).</summary>
    private async Task<IPipeline> RunStep(IPipeline pipeline, IUser? user, string clientId)
    {
        var state = pipeline.State;
        var request = state.CurrentRequest ?? throw new InvalidOperationException("The pipeline has no request");
        request.ClientId = clientId;

        var strategy = GetStrategy(pipeline.Strategy);
        var bundle = new ProcessingBundle(request, pipeline.Options, user);
        if (!strategy.IsValid(bundle))
            return Fail(pipeline, $"The user cannot run the strategy {pipeline.Strategy}");

        var actions = strategy.GetActions(bundle).Where(x => x.Enabled).ToList();
        var actionIndex = request.Action is null ? 0 : actions.FindIndex(x => x.Alias == request.Action.Alias);
        if (actionIndex < 0)
            return Fail(pipeline, $"The action {request.Action?.Alias} is not in the strategy {pipeline.Strategy}");

        var stepIndex = request.Action is null ? 0 : state.StepIndex;
        if (!MoveTo(actions, actionIndex, stepIndex, state, request))
            return await Complete(pipeline, strategy, bundle);

        using var scope = scopeFactory.CreateScope();
        var processor = GetProcessor(scope, pipeline.Alias);
        var action = actions.First(x => x.Alias == request.Action!.Alias);

        IProcessingStepResponse? response;
        bool success;
        string? error = null;
        try
        {
            if (action is ProcessingChildPipelineAction child)
            {
                var result = await RunChild(child, user, clientId);
                success = result.State.Status == PipelineStatus.Completed;
                response = new ProcessingStepResponse { Message = result.State.Message, StepComplete = true };
            }
            else
            {
                var attempt = await action.Steps[state.StepIndex].Process(bundle);
                (success, response, error) = (attempt.Success, attempt.Result, attempt.Exception?.Message);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Pipeline {Id} step {Step} failed", pipeline.Id, state.Step);
            (success, response, error) = (false, null, ex.Message);
        }

        try
        {
            if (response is not null)
                pipeline = await processor.ProcessResults(pipeline, response.ToResponse(request, success));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Pipeline {Id} results of {Step} failed", pipeline.Id, state.Step);
            (success, response, error) = (false, null, ex.Message);
        }

        state = pipeline.State;
        if (!success)
            return Fail(pipeline, string.IsNullOrEmpty(response?.Message) ? error ?? $"The step {state.Step} failed" : response.Message);

        state.Message = response?.Message;
        if (state.Status != PipelineStatus.Background) state.Status = PipelineStatus.Processing;

        // a step that posts the pipeline to the background is done: the runner carries on from the next one.
        var background = response?.Background?.PostToBackground == true ? response.Background : null;
        if (response is null || response.StepComplete || background is not null)
        {
            if (!MoveTo(actions, actions.IndexOf(action), state.StepIndex + 1, state, request))
                return await Complete(pipeline, strategy, bundle);
        }
        else
        {
            var subStep = string.IsNullOrEmpty(response.NextSubStep) ? null : response.NextSubStep;
            var reset = response.ResetPaging || subStep != request.Action!.SubStep;
            request.Action!.SubStep = subStep;
            request.Action.Page = reset ? 0 : request.Action.Page + 1;
        }

        if (background is not null && state.Status != PipelineStatus.Background)
            PostToBackground(pipeline, background.Schedule, user, clientId);
        return pipeline;
    }

    /// <summary>Points the request at the first step that runs at or after (action, step): step-less actions are screens and are passed.</summary>
    private static bool MoveTo(List<IProcessingAction> actions, int actionIndex, int stepIndex, PipelineState state, IProcessingRequest request)
    {
        for (var a = actionIndex; a < actions.Count; a++, stepIndex = 0)
        {
            var action = actions[a];
            var s = action is ProcessingChildPipelineAction
                ? (stepIndex == 0 ? 0 : -1)
                : action.Steps.FindIndex(stepIndex, x => x.Enabled);
            if (s < 0) continue;

            var moved = request.Action?.Alias != action.Alias || state.StepIndex != s;
            if (moved) request.Action = new ProcessingRequestAction { Alias = action.Alias };
            state.StepIndex = s;
            state.Step = action is ProcessingChildPipelineAction ? action.Alias : action.Steps[s].Alias;
            return true;
        }

        return false;
    }

    /// <summary>Runs a child pipeline (its processor, strategy and options) until it completes or fails.</summary>
    private async Task<IPipeline> RunChild(ProcessingChildPipelineAction action, IUser? user, string clientId)
    {
        var child = await CreatePipeline(new CreatePipelineOptions
        {
            Alias = action.PipelineAlias,
            Strategy = action.Strategy,
            AsAChildPipeline = true,
            User = user
        });

        try
        {
            if (action.Options is not null) await UpdateOptions(child.Id, action.Options, user);
            while (child.State.Status is PipelineStatus.Created or PipelineStatus.Processing)
                child = await RunStep(child, user, clientId);
            return child;
        }
        finally
        {
            _pipelines.TryRemove(child.Id, out _);
        }
    }

    private async Task<IPipeline> Complete(IPipeline pipeline, IProcessingStrategy strategy, IProcessingBundle bundle)
    {
        pipeline.State.Status = PipelineStatus.Completed;
        pipeline.State.Step = null;
        try
        {
            await strategy.Clean(bundle);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Cleaning pipeline {Id} failed", pipeline.Id);
        }

        return pipeline;
    }

    private static IPipeline Fail(IPipeline pipeline, string message)
    {
        pipeline.State.Status = PipelineStatus.Failed;
        pipeline.State.Message = message;
        return pipeline;
    }

    /// <summary>Hands the pipeline to a background task that waits for the schedule then runs the remaining steps (status Background while it runs).</summary>
    private void PostToBackground(IPipeline pipeline, DateTime? schedule, IUser? user, string clientId)
    {
        var state = pipeline.State;
        state.Schedule = schedule;
        state.Status = schedule > DateTime.UtcNow ? PipelineStatus.Scheduled : PipelineStatus.Background;

        _ = Task.Run(async () =>
        {
            try
            {
                while (state.Schedule is { } when && when > DateTime.UtcNow)
                    await Task.Delay(TimeSpan.FromMinutes(Math.Min((when - DateTime.UtcNow).TotalMinutes + 0.01, 60)));

                state.Status = PipelineStatus.Background;
                while (pipeline.State.Status == PipelineStatus.Background)
                    pipeline = await RunStep(pipeline, user, clientId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Background pipeline {Id} failed", pipeline.Id);
                Fail(pipeline, ex.Message);
            }
        });
    }

    private IPipeline Find(Guid id)
        => _pipelines.GetValueOrDefault(id) ?? throw new KeyNotFoundException($"No pipeline {id}");

    private IProcessingStrategy GetStrategy(string alias)
        => strategies.FirstOrDefault(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No processing strategy '{alias}'");

    /// <summary>Creates the processor named by its PipelineProcessor attribute, through DI.</summary>
    private PipelineProcessorBase GetProcessor(IServiceScope scope, string alias)
    {
        _processors ??= typeLoader.GetTypes<PipelineProcessorBase>()
            .Where(x => !x.IsAbstract && x.GetCustomAttribute<PipelineProcessorAttribute>() is not null)
            .ToDictionary(x => x.GetCustomAttribute<PipelineProcessorAttribute>()!.Alias, StringComparer.OrdinalIgnoreCase);

        return _processors.TryGetValue(alias, out var type)
            ? (PipelineProcessorBase)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)
            : throw new InvalidOperationException($"No pipeline processor '{alias}'");
    }

    private sealed record ProcessingBundle(IProcessingRequest Request, IProcessingOptions? Options, IUser? User) : IProcessingBundle;
}
