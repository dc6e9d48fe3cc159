/*
 * Runs publisher actions for a configured server, one call per step or page. A request is first
 * checked against the enabled flag, the user's sections and the server's send settings. It is then
 * merged with publish config and routed to the matching action of the resolved publisher. The
 * result is filled in with the next action, step, progress and id, and a completion notification
 * is published. The returned NextAction, StepIndex and ProcessComplete tell the caller which call
 * comes next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Events;
using Umbraco.Extensions;

using uSync.BackOffice;
using uSync.BackOffice.Hubs;
using uSync.Core.Extensions;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Errors;
using uSync.Expansions.Core.Extensions;

using uSync.Publisher.Configuration;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Notifications.PublisherNotifications;
using uSync.Publisher.Publishers;

namespace uSync.Publisher.Services
{
    internal class SyncPublisherActionService : ISyncPublisherActionService
    {
        private readonly ILogger<SyncPublisherActionService> _logger;
        private readonly SyncPublisherFactory _publisherFactory;
        private readonly SyncServerService _serverService;
        private readonly SyncPublishConfigService _publishConfig;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Read once at construction, so a later change to OutgoingEnabled is not seen by this
        /// instance.
        /// </summary>
        private readonly bool _enabled;
        private readonly IHubContext<SyncHub> _hubContext;
        /// <summary>
        /// Name of the entry assembly, stamped on every request by UpdateRequestFromConfig.
        /// </summary>
        private readonly string _siteAssemblyName;

        public SyncPublisherActionService(
            ILogger<SyncPublisherActionService> logger,
            IHubContext<SyncHub> hubContext,
            SyncPublisherFactory publisherFactory,
            SyncServerService serverService,
            SyncPublishConfigService publishConfig,
            IEventAggregator eventAggregator)
        {
            _logger = logger;
            _hubContext = hubContext;
            _publisherFactory = publisherFactory;
            _serverService = serverService;
            _publishConfig = publishConfig;
            _enabled = _publishConfig.Options.OutgoingEnabled;
            _siteAssemblyName = Assembly.GetEntryAssembly()!.GetName().Name!;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Shared by both public GetAction overloads. It resolves the server and asks the publisher
        /// for the action list for this mode and item set. It returns the first action when no
        /// alias is given, otherwise the one matching the alias. It throws when outgoing publishing
        /// is disabled or the server alias is unknown.
        /// </summary>
        private  Task<PublisherAction> GetAction(string serverAlias, ISyncPublisher publisher,
            string actionAlias, PublishMode mode, SyncPackOptions options, IEnumerable<uSync.Core.Sync.SyncItem> items)
        {
            EnsureEnabled();

            var server = GetServer(serverAlias);

            var actions = publisher.TryGetActions(mode, server, items, options);
            if (string.IsNullOrWhiteSpace(actionAlias))
                return Task.FromResult(actions[0]);

            return Task.FromResult(actions.FindAction(actionAlias));
        }

        /// <summary>
        /// The publisher is the one configured for the server alias; GetPublisher throws
        /// KeyNotFoundException when there is none.
        /// </summary>
        public Task<PublisherAction> GetAction(string serverAlias, 
            string actionAlias, PublishMode mode, SyncPackOptions options, IEnumerable<uSync.Core.Sync.SyncItem> items)
        {
            var publisher = GetPublisher(serverAlias);
            return GetAction(serverAlias, publisher, actionAlias, mode, options, items);
        }

        /// <summary>
        /// The publisher is chosen by its own alias rather than derived from the server, so
        /// publisher and server are picked independently.
        /// </summary>
        public Task<PublisherAction> GetAction(string serverAlias, string publishAlias,
            string actionAlias, PublishMode mode, SyncPackOptions options, IEnumerable<uSync.Core.Sync.SyncItem> items)
        {
            var publisher = _publisherFactory.GetPublisherByAlias(publishAlias);
            return GetAction(serverAlias, publisher, actionAlias, mode, options, items);
        }

        /// <summary>
        /// Validates the request before request.Server is used to resolve the publisher; the
        /// private overload validates it again.
        /// </summary>
        public async Task<PublisherActionResult> PerformAction(PublisherActionRequest request, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            request.EnsureRequest();

            var publisher = GetPublisher(request.Server);
            return await PerformAction(request, publisher, user);
        }

        /// <summary>
        /// Unlike the overload above, the publisher comes from its own alias, and EnsureRequest
        /// runs only inside the private overload.
        /// </summary>
        public async Task<PublisherActionResult> PerformAction(PublisherActionRequest request, string publisherAlias, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            var publisher = _publisherFactory.GetPublisherByAlias(publisherAlias);
            return await PerformAction(request, publisher, user);
        }

        /// <summary>
        /// Runs one unit of work for the request's current action: a single step when the action
        /// has steps, otherwise its delegate, otherwise an immediate success. The enabled check,
        /// permission checks, server lookup and action lookup all come before the try block, so
        /// their failures propagate as exceptions. Failures inside the try are returned as failed
        /// results built by GetErrorActionResult.
        /// </summary>
        private async Task<PublisherActionResult> PerformAction(PublisherActionRequest request, ISyncPublisher publisher, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            EnsureEnabled();
            // A null user skips every permission check in EnsureUserRequest.
            EnsureUserRequest(request, user);
            request.EnsureRequest();

            // An empty id marks the first call of a run; later calls keep the id they carry, so
            // every result of the run shares it.
            if (request.Id == Guid.Empty)
                request.SetNewRequestId();

            // Requests without a user are recorded as "Background Process".
            request.User = user?.Username ?? "Background Process";

            var server = GetServer(request.Server);
            // Config is merged into the options before the actions are built, so TryGetActions
            // sees the merged folders and exclusions.
            UpdateRequestFromConfig(request, server);

            var actions = publisher.TryGetActions(request.Mode, server, request.Items, request.Options);

            var currentAction = actions.FindAction(request.ActionAlias);

            var sw = Stopwatch.StartNew();

            try
            {
                // Callbacks are built for the request's client id so that progress can be sent
                // back over the hub.
                request.Callbacks = GetSyncCallbacks(request.ClientId);
                UpdateOrphanTypes(request);

                PublisherActionResult result = null;

                if (currentAction.HasSteps())
                {
                    // StepIndex selects which step runs. The calls below then update the result's
                    // step, remote-step marker and page number from the current action and the
                    // request.
                    result = await currentAction.GetStep(request.StepIndex).Step(request);
                    result.IncrementStep(currentAction, request.StepIndex, request.Options?.SkipReport ?? false);
                    result.CheckForRemoteStep(currentAction);
                    result.IncrementPageNumber(request.PageNumber);

                }
                else if (currentAction.Action != null)
                {
                    result = await currentAction.Action.Invoke(request);
                }
                else
                {
                    result = new PublisherActionResult(request.Id)
                    {
                        ActionComplete = true,
                        Success = true,
                    };
                }

                // When the current action is done, the next action decides what follows. With no
                // next action the whole process is complete. Otherwise the result points at that
                // action's first step (StepIndex 0) with its starting progress. It also carries
                // that action's reset flag, which the history handler uses to clear queued
                // actions.
                if (result.ActionComplete)
                {
                    var nextAction = actions.GetNextAction(currentAction, request.Options.SkipReport);

                    if (nextAction == null)
                    {
                        result.ProcessComplete = true;
                    }
                    else
                    {
                        result.NextAction = nextAction.Alias;
                        result.StepIndex = 0;
                        result.CheckForRemoteStep(nextAction);
                        result.Progress = nextAction.UpdateProgress(0, request.Options);
                        result.ResetActions = nextAction.ResetsActions;
                    }
                }
                else
                {
                    // The action is not finished, so the same action is requested again, with
                    // progress computed from the step index the result now holds.
                    result.NextAction = currentAction.Alias;
                    result.Progress = currentAction.UpdateProgress(result.StepIndex, request.Options);
                }


                // Results that return no items fall back to the request's items, so the next call
                // still receives the item list.
                if (result.Items == null || !result.Items.Any())
                {
                    result.Items = request.Items;
                }

                // The request id is copied only when the result has none of its own.
                if (result.Id == Guid.Empty && request.Id != Guid.Empty)
                {
                    result.Id = request.Id;
                }

                // A failure without an error view is rebuilt as one from its message. This return,
                // like the catch, skips the completion notification.
                if (!result.Success && result.Error == null)
                {
                    return GetErrorActionResult(request, new Exception(result.Message));
                }

                // Only results that get this far are published.
                _eventAggregator.Publish(new uSyncPublisherActionCompletedNotification(result));

                return result;
            }
            catch (Exception ex)
            {
                return GetErrorActionResult(request, ex);
            }
            finally
            {
                // Runs on every way out of the try, including the error returns.
                sw.Stop();
                _logger.LogDebug("[{time}ms] PeformAction {action} {step} Complete", sw.ElapsedMilliseconds, request.ActionAlias, request.StepIndex);
            }
        }

        /// <summary>
        /// When CleanReports is off, nothing is cleaned and true is returned; otherwise the
        /// server's publisher does the clean.
        /// </summary>
        public async Task<bool> Clean(Guid id, string server, bool force)
        {
            EnsureEnabled();
            if (_publishConfig.Options.CleanReports)
                return await GetPublisher(server).Clean(id, server, force);

            return await Task.FromResult(true);
        }

        /// <summary>
        /// Builds a failed result whose error title records the mode, action, step name, page and
        /// handler folder. For remote and pack exceptions the title gains the exception's message,
        /// plus the status code for remote ones, and the view's message becomes the exception's
        /// inner message. The error is also logged with the exception.
        /// </summary>
        private PublisherActionResult GetErrorActionResult(PublisherActionRequest request, Exception ex)
        {
            var stepName = GetStepName(request);

            var message = ex.Message;
            var title = $"Error while processing {request.Mode} - ({request.ActionAlias}/{stepName}/{request.PageNumber}/{request.HandlerFolder})";

            if (ex is SyncRemoteException remoteException)
            {
                title += $" [{remoteException.StatusCode}] {remoteException.Message}";
                message = remoteException.InnerMessage;
            }
            else if (ex is SyncPackException syncPackException)
            {
                title += $" {syncPackException.Message}";
                message = syncPackException.InnerMessage;
            }

            var result = new PublisherActionResult(request.Id)
            {
                Success = false,
                Error = new SyncErrorView()
                {
                    Title = title,
                    Message = message,
                    Action = request.ActionAlias,
                    StepIndex = request.StepIndex,
                    StepName = stepName,
                    PageNumber = request.PageNumber,
                    StackTrace = ex.StackTrace,
                    ClassName = ex.TargetSite?.DeclaringType?.Name,
                    Method = ex.TargetSite?.Name
                }
            };

            _logger.LogError(ex, "Error processing {mode} - {action}/{step}/{page} {folder}", request.Mode, request.ActionAlias, stepName, request.PageNumber, request.HandlerFolder);
            return result;
        }


        /// <summary>
        /// Rebuilds the action list only to look up the step's name. Any failure, including an
        /// unknown server or action, falls back to "NoStep n"; for example, StepIndex 2 gives
        /// "NoStep 2". This keeps error reporting from throwing here.
        /// </summary>
        private string GetStepName(PublisherActionRequest request)
        {
            try
            {
                var publisher = GetPublisher(request.Server);
                var server = GetServer(request.Server);
                var actions = publisher.TryGetActions(request.Mode, server, request.Items, request.Options);
                var action = actions.FindAction(request.ActionAlias);
                var step = request.StepIndex;

                return action.GetStepName(step, $"NoStep {request.StepIndex}");
            }
            catch
            {
                return $"NoStep {request?.StepIndex}";
            }
        }

        /// <summary>
        /// Guards both GetAction overloads, PerformAction and Clean, throwing NotSupportedException
        /// when outgoing publishing is off.
        /// </summary>
        private void EnsureEnabled()
        {
            if (!_enabled) throw new NotSupportedException("Server disabled");
        }

        /// <summary>
        /// A missing publisher becomes a KeyNotFoundException whose message is the server alias.
        /// </summary>
        private ISyncPublisher GetPublisher(string server)
        {
            var publisher = _publisherFactory.GetPublisher(server);
            if (publisher == null)
            {
                throw new KeyNotFoundException(server);
            }
            return publisher;
        }

        /// <summary>
        /// A missing server becomes a KeyNotFoundException whose message is the alias.
        /// </summary>
        private SyncPublishServer GetServer(string alias)
        {
            var server = _serverService.GetServer(alias, false);
            if (server == null) throw new KeyNotFoundException(alias);

            return server;
        }

        private uSyncCallbacks GetSyncCallbacks(string clientId)
        {
            return new HubClientService(_hubContext, clientId)?.Callbacks();
        }


        /// <summary>
        /// Limits orphan handling to the primary type, compared after ToLower. For example,
        /// "Content" or "document" gives ["document"] and "Media" gives ["media"]. Any other type
        /// lists itself only when AllowDeletingOfOrphanedItemsForAllTypes is set, and otherwise
        /// gets an empty list. With no primary type, OrphanTypes is left as the client sent it.
        /// </summary>
        private void UpdateOrphanTypes(PublisherActionRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.Options?.PrimaryType))
            {
                switch (request.Options.PrimaryType.ToLower())
                {
                    case "content":
                    case "document":
                        request.Options.OrphanTypes = new List<string>() { "document" };
                        return;
                    case "media":
                        request.Options.OrphanTypes = new List<string>() { "media" };
                        return;
                    default:
                        // don't do partial orphan checking, unless you are allowed to
                        if (_publishConfig.Options.AllowDeletingOfOrphanedItemsForAllTypes)
                        {
                            request.Options.OrphanTypes = new List<string>() { request.Options.PrimaryType };
                        }
                        else
                        {
                            request.Options.OrphanTypes = new List<string>();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Overlays publish config onto the request options; the merges run in place on the
        /// request's own collections.
        /// </summary>
        private void UpdateRequestFromConfig(PublisherActionRequest request, SyncPublishServer server)
        {
            // from config
            request.Options.Folders.MergeAndClean(_publishConfig.Options.AdditionalFolders, false);
            request.Options.SystemExclusions.MergeAndClean(_publishConfig.Options.SystemExclusions, true);
            request.Options.SystemFolders.MergeAndClean(_publishConfig.Options.SystemFolders, false);

            // Including content turns both file sending and file hashing off for this request.
            if (request.Options.IncludeContent)
            {
                request.Options.IncludeFiles = false;
                request.Options.IncludeFileHash = false;
            }

            // Page size is always taken from config, replacing any value the client sent.
            request.PageSize = _publishConfig.Options.PageSize;
            request.SiteAssemblyName = _siteAssemblyName;

            request.Options.FileReplacements = _publishConfig.Options.FileReplacements;

            // The server's sort-order setting travels in the attributes dictionary under
            // "IgnoreSortOrder", overwriting any existing entry.
            request.Options.Attributes["IgnoreSortOrder"] = server.SendSettings.IgnoreSortOrder;
        }

        /// <summary>
        /// Enforces what a logged-in user may publish. The server must exist, and the mode must
        /// match a back-office section the user has. Editor modes are further limited by the
        /// server's send settings and to content or media items. Each failure throws
        /// InvalidOperationException.
        /// </summary>
        public void EnsureUserRequest(PublisherActionRequest request, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            if (user == null) return;

            var server = _serverService.GetServer(request.Server, false);
            if (server == null) throw new InvalidOperationException("No server config with " + request.Server + " found");

            if (!ValidMode(request.Mode, user))
            {
                _logger.LogWarning("Request is for an invalid mode {mode} {user}", request.Mode, user.Username);
                throw new InvalidOperationException($"Cannot process action in {request.Mode} for {user.Username}");
            }

            if (request.Mode.IsEditorMode())
            {
                // users can only do content stuff they can also access everything else we filter
                // out in our filter.

                if (!ValidFlags(request, server.SendSettings))
                {
                    _logger.LogWarning("Request has invalid flags");
                    throw new InvalidOperationException("Request contains invalid flags based on server config");
                }

                if (!ValidItems(request, user))
                {
                    _logger.LogWarning("Request has invalid items");
                    throw new InvalidOperationException("Request contains non-content or media items");
                }
            }
        }

        /// <summary>
        /// Builds a mask of the dependency flags that the server's send settings set to exactly
        /// "no", and rejects the request if any item carries one. Ancestor is denied only for
        /// non-media items. Example: with IncludeChildren and IncludeAncestors both "no", a media
        /// item is checked against Child and a document against Child|Ancestor. A document flagged
        /// Ancestor fails, while a media item with that flag passes.
        /// </summary>
        private bool ValidFlags(PublisherActionRequest request, uSyncSendSettings sendSettings)
        {
            uSync.Core.Dependency.DependencyFlags denyFlags = 0;

            // dependency checks for things that are not allowed.

            var deniedIfNotMediaFlags = sendSettings.IncludeAncestors == "no"
                ? uSync.Core.Dependency.DependencyFlags.Ancestor
                : 0
                ;

            denyFlags |= (sendSettings.IncludeChildren == "no" ? uSync.Core.Dependency.DependencyFlags.Child : 0);
            denyFlags |= (sendSettings.IncludeConfig == "no" ? uSync.Core.Dependency.DependencyFlags.TypeConfig : 0);
            denyFlags |= (sendSettings.IncludeDependencies == "no" ? uSync.Core.Dependency.DependencyFlags.Dependency : 0);
            denyFlags |= (sendSettings.IncludeFiles == "no" ? uSync.Core.Dependency.DependencyFlags.File : 0);
            denyFlags |= (sendSettings.IncludeLinked == "no" ? uSync.Core.Dependency.DependencyFlags.Linked : 0);
            denyFlags |= (sendSettings.IncludeMedia == "no" ? uSync.Core.Dependency.DependencyFlags.Media : 0);

            // deleting of items (if disabled) will be prevented by the option being forced off somewhere
            if (sendSettings.DeleteMissing == "no" && request.Options.RemoveOrphans) return false;

            foreach (var item in request.Items)
            {
                var check = denyFlags;
                if (!item.Udi.IsMedia())
                {
                    // not media, add the special media flags to the check.
                    check |= deniedIfNotMediaFlags;
                }

                if (item.Flags.HasFlagAny(check))
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Maps each mode to the section it needs: Push and Pull need Content, media modes need
        /// Media, and config, settings, file and seed modes need Settings. Any other mode is
        /// refused.
        /// </summary>
        private static bool ValidMode(PublishMode mode, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            switch (mode)
            {
                case PublishMode.Push:
                case PublishMode.Pull:
                    return user.AllowedSections.Contains(Umbraco.Cms.Core.Constants.Applications.Content);
                case PublishMode.PushMedia:
                case PublishMode.PullMedia:
                    return user.AllowedSections.Contains(Umbraco.Cms.Core.Constants.Applications.Media);
                case PublishMode.ConfigPush:
                case PublishMode.ConfigPull:
                case PublishMode.SettingsPush:
                case PublishMode.SettingsPull:
                case PublishMode.FilePush:
                case PublishMode.FilePull:
                case PublishMode.Seed:
                    return user.AllowedSections.Contains(Umbraco.Cms.Core.Constants.Applications.Settings);
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only when every item's Udi is media or content; an empty item list passes.
        /// </summary>
        private static bool ValidItems(PublisherActionRequest request, Umbraco.Cms.Core.Models.Membership.IUser user)
        {
            return !request.Items.Any(x => !x.Udi.IsMedia() && !x.Udi.IsContent());
        }
    }
}
