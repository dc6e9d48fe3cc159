/*
 * Offers a publisher whose one working step hands a publish request to a queue service and records
 * it in a history service, instead of carrying out the change itself. The constructor builds a
 * table of UI actions per publish mode once. GetActions copies the entry for a mode, enables or
 * disables the language step and the push scheduling option based on the first item, and returns
 * only the enabled actions. QueueAction is the callback wired into the queue step, and Clean only
 * cleans when forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Queue.Model;
using uSync.Expansions.Core.Queue.Services;
using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Queue.Extensions;
using uSync.Publisher.Services;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;

namespace uSync.Publisher.Publishers;

/// <summary>
///  A background publisher, changes are added to the queue on the target server 
///  and processed there in the background.
/// </summary>
public class BackgroundPublisher : SyncBrowsingPublisher, ISyncPublisher, ISettingsPublisher
{
    /// <summary>
    /// Stores a history record for each queued request, written right after the job is queued.
    /// </summary>
    private readonly ISyncLogHistoryService _historyService;
    /// <summary>
    /// Receives the queue job in QueueAction; it is injected as queueJobService.
    /// </summary>
    private readonly ISyncLogEntryService _logEntryService;

    /// <inheritdoc/>
    public string Name => "Background Publisher";

    /// <inheritdoc/>
    public string Alias => "background";

    /// <inheritdoc/>
    public string Description => "Publishes content between servers in the background";

    /// <inheritdoc/>
    public string ConfigView => _realtimeFolder + "/serverConfig.html";

    /// <summary>
    /// Field initializers run before the constructor body, so both folder paths are already set
    /// when Initialize builds view paths from them.
    /// </summary>
    public string _publisherFolder = $"{uSyncPublisher.PluginFolder}publishers/background";
    /// <summary>
    /// Supplies nearly every view, including ConfigView, while the background folder supplies only
    /// the report view.
    /// </summary>
    public string _realtimeFolder = $"{uSyncPublisher.PluginFolder}publishers/realtime";

    /// <summary>
    /// Actions is filled before the services are assigned, which works because Initialize reads
    /// only the folder fields.
    /// </summary>
    public BackgroundPublisher(
        SyncItemBrowserService browserService,
        ILoggerFactory loggerFactory,
        ILogger<SyncBrowsingPublisher> logger,
        SyncServerService serverService,
        SyncPublishConfigService syncPublishConfig,
        IContentService contentService,
        ISyncLogHistoryService historyService,
        ISyncLogEntryService queueJobService)
        : base(browserService, loggerFactory, logger, serverService, syncPublishConfig, contentService) 
    {
        Initialize();

        _historyService = historyService;
        _logEntryService = queueJobService;
    }

    /// <summary>
    /// Maps each publish mode to its ordered list of actions; the queue and report action objects
    /// are shared by every mode, so changing one of them shows up in all lists.
    /// </summary>
    public IDictionary<PublishMode, IEnumerable<PublisherAction>> Actions { get; protected set; }

    private void Initialize()
    {
        this.Actions = new Dictionary<PublishMode, IEnumerable<PublisherAction>>();

        // The single queue step, whose callback is QueueAction.
        var queueStep = new SyncPublisherStep("queue-step", "icon-settings usync-cogs", QueueAction);

        var actionQueue = new PublisherAction("queue-add", "Queue")
        {
            Steps = new List<SyncPublisherStep>
            {
                queueStep
            }
        };

        // The report view comes from the background folder, unlike every other view here.
        var actionReport = new PublisherAction("queue-report", "report", $"{_publisherFolder}/report.html")
        {
            UnboxView = true
        };

        // Builds the list for modes that need only a config view: config, queue and report, with
        // no language step.
        List<PublisherAction> ActionsWithConfig(string configPath)
        {
            return new List<PublisherAction>()
            {
                new("config", "config", configPath),
                actionQueue,
                actionReport,

            };
        }

        // Language action, placed only in the push and pull content lists; GetActions enables or
        // disables it per request.
        var actionLangs = new PublisherAction("queue-lang", "Languages", $"{_realtimeFolder}/lang.html");

        {
            // push change
            var actions = new List<PublisherAction>()
            {
                new ("config", "config", $"{_realtimeFolder}/push.html"),
                actionLangs,
                // queue action
                actionQueue,

                // reporting 
                actionReport
            };

            Actions[PublishMode.Push] = actions;
            Actions[PublishMode.PullMedia] = actions;

            Actions[PublishMode.ConfigPush] = ActionsWithConfig($"{_realtimeFolder}/configPush.html");
            Actions[PublishMode.SettingsPush] = ActionsWithConfig($"{_realtimeFolder}/settingsPush.html");
            Actions[PublishMode.FilePush] = ActionsWithConfig($"{_realtimeFolder}/filePush.html");

        }

        {

            var actions = new List<PublisherAction>()
            {
                new ("config", "config", $"{_realtimeFolder}/pull.html"),
                actionLangs,

                // queue action
                actionQueue,

                actionReport
            };

            Actions[PublishMode.Pull] = actions;
            Actions[PublishMode.PullMedia] = actions;

            Actions[PublishMode.ConfigPull] = ActionsWithConfig($"{_realtimeFolder}/configPull.html");
            Actions[PublishMode.SettingsPull] = ActionsWithConfig($"{_realtimeFolder}/settingsPull.html");
            Actions[PublishMode.FilePull] = ActionsWithConfig($"{_realtimeFolder}/filePush.html");

            Actions[PublishMode.Seed] = ActionsWithConfig($"{_realtimeFolder}/seed.html");
        }
    }


    /// <summary>
    ///  Gets the actions available for the given publishmode etc..
    /// </summary>
    public IEnumerable<PublisherAction> GetActions(PublishMode mode, SyncPublishServer server, IEnumerable<Udi> udis)
    {
        // The dictionary indexer throws KeyNotFoundException for a mode with no entry; ToList
        // gives a separate list, though its action objects are still the shared ones.
        var actions = Actions[mode].ToList();

        // Only the first udi decides whether the language step shows; when udis is empty, null is
        // passed to ShouldShowVariants.
        actions.EnableAction("queue-lang", ShouldShowVariants(server, udis.FirstOrDefault()));

        // Only Push mode sets the canSchedule option on its config action.
        if (mode is PublishMode.Push)
        {
            // only scheduling for push?
            actions.GetAction("config").ActionOptions.SetValue("canSchedule", ShouldEnableScheduling(server, udis.FirstOrDefault()));
        }

        // Disabled actions, such as a hidden language step, are left out of the result.
        return actions.Where(x => x.Enabled);
    }

    /// <summary>
    ///  The background queue action, this just posts the change to the Queue in the target server 
    ///  using the proc is the same as a browse change etc.. 
    /// </summary>
    public async Task<PublisherActionResult> QueueAction(PublisherActionRequest request)
    {
        // SkipReport is set on the options that are then queued and saved along with the request.
        request.Options.SkipReport = true;

        var callback = true;
        var isBlocking = false;

        // Every job is queued with the queue's ScheduledMinDate; a release date is carried in the
        // scheduled attribute instead.
        var futureDate = uSyncExpansions.Queue.ScheduledMinDate;

        // A parseable releaseDate is moved to a scheduled attribute that keeps the original
        // string; a missing or unparseable one leaves the attributes as they are.
        if (request.Options.Attributes.ContainsKey("releaseDate") && DateTime.TryParse((string)request.Options.Attributes["releaseDate"], out DateTime releaseDate))
        {
            request.Options.Attributes.Add("scheduled", request.Options.Attributes["releaseDate"]);
            request.Options.Attributes.Remove("releaseDate");
        }


        // Assigning an id here means the queue job, the history record and the returned result all
        // share one non-empty id.
        if (request.Id == Guid.Empty)
            request.Id = Guid.NewGuid();

        // ActionAlias is cleared before the request is queued and stored.
        request.ActionAlias = string.Empty;

        // Queued with callback true and isBlocking false, then saved to history in that same
        // state.
        _logEntryService.QueueJob(request, futureDate, callback, isBlocking);
        _historyService.SaveRequest(request);

        // Nothing is awaited inside; the result reports success with ActionComplete set, so the
        // caller gets the request id at once.
        return await Task.FromResult(new PublisherActionResult(request.Id, true)
        {
            ActionComplete = true
        });

    }

    /// <summary>
    /// Without force nothing is cleaned and true is returned; with force it calls the base Clean
    /// with the same id and server.
    /// </summary>
    public async Task<bool> Clean(Guid id, string server, bool force)
    {
        if (!force) return true;

        return await base.Clean(id, server);
    }

}
