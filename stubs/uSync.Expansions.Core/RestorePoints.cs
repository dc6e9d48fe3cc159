// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the restore-points pipeline, which exports the items about to change to a dated folder of the site.
using System.Text.Json;

using Jumoo.Processing.Core.Pipelines.Models;
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;
using Jumoo.Processing.Core.Processing.Strategy;

using Microsoft.Extensions.Hosting;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.Core.Dependency;
using uSync.Core.Sync;
using uSync.Expansions.Core.Restore.Strategies.Models;
using uSync.Expansions.Core.Services;

namespace uSync.Expansions.Core.Restore;

/// <summary>The pipeline processor "restorePointsPipeline".</summary>
[PipelineProcessor("restorePointsPipeline")]
public class RestorePointsPipelineProcessor : PipelineProcessorBase
{
    public override string[] Strategies => [uSyncRestorePoints.Strategies.Create];

    public override Task<IPipeline> Create(string strategy)
        => Task.FromResult<IPipeline>(new Pipeline
        {
            Alias = Alias,
            Strategy = strategy,
            Options = new RestorePointProcessingOptions(),
            State = new PipelineState { Status = PipelineStatus.Created, CurrentRequest = new ProcessingRequest { Strategy = strategy } }
        });
}

/// <summary>
///  Records a restore point: exports the items (all documents, and media when IncludeMedia, when no items
///  are given) with the Publisher handlers to {content root}/uSync/restore/{date}, with a restore.json beside them.
/// </summary>
public class CreateRestorePointStrategy(
    SyncItemService itemService,
    SyncPackService packService,
    IEntityService entityService,
    IHostEnvironment hostEnvironment) : IProcessingStrategy
{
    public string Alias => uSyncRestorePoints.Strategies.Create;

    public bool IsValid(IProcessingBundle bundle) => true;

    public List<IProcessingAction> GetActions(IProcessingBundle bundle)
        => [new ProcessingAction("restore.create") { Steps = [new ProcessingStep("restore.export", "icon-pushpin", "Restore point", ExportAsync)] }];

    public Task<bool> Clean(IProcessingBundle bundle) => Task.FromResult(true);

    private async Task<Attempt<IProcessingStepResponse>> ExportAsync(IProcessingBundle bundle)
    {
        var options = bundle.Options as RestorePointProcessingOptions ?? new RestorePointProcessingOptions();
        var items = options.Items.Count > 0 ? options.Items : RootItems(options.IncludeMedia);

        var name = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        var folder = Path.Combine(hostEnvironment.ContentRootPath, "uSync", "restore", name);
        var request = new SyncPackRequest
        {
            Id = bundle.Request.Id,
            Folder = folder,
            HandlerSet = "Publisher",
            PageSize = int.MaxValue,
            Items = await itemService.GetAllItems(items),
        };

        SyncPackResponse response;
        do
        {
            response = await packService.ExportItemsAsync(request);
            request.HandlerFolder = response.NextFolder;
        }
        while (response.Success && !response.AllPagesProcessed);

        Directory.CreateDirectory(folder);
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "restore.json"), JsonSerializer.Serialize(new
        {
            options.Title, options.Source, options.User, Created = DateTime.UtcNow, Items = request.Items.Count()
        }));

        return Attempt<IProcessingStepResponse>.If(response.Success,
            new ProcessingStepResponse { Message = $"Restore point {name}", StepComplete = true });
    }

    private List<SyncItem> RootItems(bool includeMedia)
        => [.. Roots(UmbracoObjectTypes.Document, Constants.UdiEntityType.Document),
            .. includeMedia ? Roots(UmbracoObjectTypes.Media, Constants.UdiEntityType.Media) : []];

    private IEnumerable<SyncItem> Roots(UmbracoObjectTypes type, string entityType)
        => entityService.GetRootEntities(type).Select(x => SyncItemService.ToItem(x, entityType, DependencyFlags.IncludeChildren));
}
