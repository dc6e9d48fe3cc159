// Stand-in for Jumoo.Processing.Core (the maker's processing library): the service that creates, updates, reads and runs pipelines.
using Umbraco.Cms.Core.Models.Membership;

using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;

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

    /// <summary>Runs the pipeline's next step(s), reporting progress to the client.</summary>
    Task<IPipeline> Process(Guid id, IUser? user, string clientId);
}

/// <summary>The pipeline engine (its real work comes with issue 5).</summary>
internal class PipelineService : IPipelineService
{
    public Task<IPipeline> CreatePipeline(CreatePipelineOptions options)
        => throw new NotImplementedException("issue 5");

    public Task<IPipeline> UpdateOptions(Guid id, IProcessingOptions options, IUser? user)
        => throw new NotImplementedException("issue 5");

    public Task<IPipeline?> GetPipeline(Guid id, IUser? user)
        => throw new NotImplementedException("issue 5");

    public Task<IPipeline> Process(Guid id, IUser? user, string clientId)
        => throw new NotImplementedException("issue 5");
}
