/*
 * Adds two background push actions to the shared action set that push strategies draw from. The
 * export action gathers content and its dependencies and sends it with its files, while the import
 * action runs the remote report and then the media, file, publish and clean-up steps. Both are
 * built from shared steps looked up by name.
 */
using Jumoo.Processing.Core.Processing.Interfaces;
using Jumoo.Processing.Core.Processing.Models;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;

using uSync.Publisher.Configuration;
using uSync.Publisher.Services;

namespace uSync.Publisher.Strategies.Strategy.Background;

public abstract class BackgroundStrategyBase : PublisherStrategyPushBase
{
    protected BackgroundStrategyBase(
        SyncPublishService publishService,
        SyncServerService serverService,
        ILoggerFactory loggerFactory,
        ILogger<PublisherStrategyPushBase> logger,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        IUserService userService)
        : base(publishService, serverService, loggerFactory, logger, syncPublishConfig, contentService, userService)
    { }

    /// <summary>
    /// Calls the base first so its shared actions are in place before these two are added to the
    /// same collection.
    /// </summary>
    protected override void InitializeSharedActions()
    {
        base.InitializeSharedActions();

        _sharedActions[BackgroundActions.PushExport] = new ProcessingAction(BackgroundActions.PushExport)
        {
            Steps =
            [
                _sharedSteps[StepNames.Calculate],
                _sharedSteps[StepNames.Dependencies],
                _sharedSteps[StepNames.PushExport],
                _sharedSteps[StepNames.PushFiles],
            ]
        };

        // The report is run, fetched and cleaned before import.start; inside the import, required
        // media and inline media are pushed before media is imported, and required files before
        // files are imported, with publish, finalize, results and clean last.
        _sharedActions[BackgroundActions.PushImport] = new ProcessingAction(BackgroundActions.PushImport)
        {
            Steps =
            [
                _sharedSteps[StepNames.PushToServer],
                _sharedSteps[StepNames.RunReport],
                _sharedSteps[StepNames.ReportFiles],
                _sharedSteps[StepNames.GetReport],
                _sharedSteps[StepNames.CleanReport],
                _sharedSteps["import.start"],
                _sharedSteps[StepNames.PushRequiredMedia],
                _sharedSteps[StepNames.PushRequiredInlineMedia],
                _sharedSteps[StepNames.PushImportMedia],
                _sharedSteps[StepNames.PushRequiredFiles],
                _sharedSteps[StepNames.PushImportFiles],
                _sharedSteps[StepNames.PushPublish],
                _sharedSteps[StepNames.PushFinalize],
                _sharedSteps[StepNames.PushGetResults],
                _sharedSteps[StepNames.PushClean],
                _sharedSteps["import.end"]

            ]
        };
    }

    /// <summary>
    /// String keys under which the background actions are stored; strategies look them up with
    /// these same values.
    /// </summary>
    protected static class BackgroundActions
    {
        public static string PushExport = "background.push.export";
        public static string PushImport = "background.push.import";
        public static string PullExport = "background.pull.export";
        public static string PullImport = "background.pull.import";
    }
}
