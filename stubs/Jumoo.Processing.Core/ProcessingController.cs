// Stand-in for Jumoo.Processing.Core (the maker's processing library): the back-office API that creates, configures and processes pipelines.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Asp.Versioning;

using Microsoft.AspNetCore.Mvc;

using Umbraco.Cms.Api.Management.Controllers;
using Umbraco.Cms.Api.Management.Routing;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Infrastructure.Serialization;

using Jumoo.Processing.Core.Pipelines;
using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;

namespace Jumoo.Processing.Core.Controllers;

/// <summary>Body of a create call: the processor alias and the strategy.</summary>
public class CreatePipelineRequest
{
    public string Processor { get; set; } = string.Empty;

    public string Strategy { get; set; } = string.Empty;
}

/// <summary>A pipeline as the back office sees it.</summary>
public class PipelineView
{
    public Guid Id { get; set; }

    public string Processor { get; set; } = string.Empty;

    public string Strategy { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string? Message { get; set; }

    /// <summary>The action, step and page that run next.</summary>
    public string? Action { get; set; }

    public string? Step { get; set; }

    public string? SubStep { get; set; }

    public int Page { get; set; }

    public DateTime? Schedule { get; set; }

    public object? Options { get; set; }

    public Dictionary<string, object>? Results { get; set; }
}

/// <summary>Creates a pipeline, sets its options and processes it a step at a time (/umbraco/management/api/v1/processing/).</summary>
[ApiVersion("1.0")]
[VersionedApiBackOfficeRoute("processing")]
public class ProcessingController(IPipelineService pipelineService, IBackOfficeSecurityAccessor securityAccessor)
    : ManagementApiControllerBase
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(), new JsonUdiConverter(), new JsonUdiRangeConverter() }
    };

    [HttpPost("create")]
    public Task<IActionResult> Create(CreatePipelineRequest request)
        => Run(() => pipelineService.CreatePipeline(new CreatePipelineOptions
        {
            Alias = request.Processor,
            Strategy = request.Strategy,
            User = CurrentUser(securityAccessor)
        }));

    [HttpPost("{id:guid}/options")]
    public Task<IActionResult> Options(Guid id, [FromBody] JsonElement body)
        => Run(async () =>
        {
            var pipeline = await pipelineService.GetPipeline(id, CurrentUser(securityAccessor)) ?? throw new KeyNotFoundException($"No pipeline {id}");
            var current = pipeline.Options ?? throw new InvalidOperationException("The pipeline has no options");

            // the body's values over the current ones (so values the processor set at create stay unless sent).
            var merged = JsonSerializer.SerializeToNode(current, current.GetType(), _json)!.AsObject();
            foreach (var property in body.EnumerateObject())
            {
                var key = merged.Select(x => x.Key).FirstOrDefault(x => x.Equals(property.Name, StringComparison.OrdinalIgnoreCase));
                if (key is not null) merged.Remove(key);
                merged[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            }

            var options = (IProcessingOptions?)merged.Deserialize(current.GetType(), _json) ?? throw new InvalidOperationException("No options");
            return await pipelineService.UpdateOptions(id, options, CurrentUser(securityAccessor));
        });

    [HttpPost("{id:guid}/process")]
    public Task<IActionResult> Process(Guid id)
        => Run(() => pipelineService.Process(id, CurrentUser(securityAccessor), string.Empty));

    [HttpGet("{id:guid}")]
    public Task<IActionResult> Get(Guid id)
        => Run(async () => await pipelineService.GetPipeline(id, CurrentUser(securityAccessor)) ?? throw new KeyNotFoundException($"No pipeline {id}"));

    /// <summary>Answers with the pipeline view, or a 4xx with the message of a refusal.</summary>
    private async Task<IActionResult> Run(Func<Task<IPipeline>> action)
    {
        try
        {
            return new JsonResult(ToView(await action()), _json);
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    private static PipelineView ToView(IPipeline pipeline)
        => new()
        {
            Id = pipeline.Id,
            Processor = pipeline.Alias,
            Strategy = pipeline.Strategy,
            Status = pipeline.State.Status.ToString(),
            Message = pipeline.State.Message,
            Action = pipeline.State.CurrentRequest?.Action?.Alias,
            Step = pipeline.State.Step,
            SubStep = pipeline.State.CurrentRequest?.Action?.SubStep,
            Page = pipeline.State.CurrentRequest?.Action?.Page ?? 0,
            Schedule = pipeline.State.Schedule,
            Options = pipeline.Options,
            Results = pipeline.Results?.Results
        };
}
