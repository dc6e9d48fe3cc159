/*
 * Runs one step of a queued publisher action and chains the next step. Process deserializes the
 * request from the item's Data and opens a SignalR client connection to the site's own SyncHub, so
 * that remote messages can be relayed. It then calls the action service. If a step succeeds
 * without finishing, ProcessResult builds a follow-up request from the result and enqueues it,
 * either at once or for a scheduled date. A finished or scheduled run sends queue-complete and a
 * failure sends queue-error. Every relayed message is wrapped in a QueueUpdateMessage that carries
 * the item's ReferenceKey.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

using uSync.BackOffice;
using uSync.BackOffice.Hubs;
using uSync.Core.Sync;
using uSync.Expansions.Core.Queue.Models;
using uSync.Expansions.Core.Queue.Processors;
using uSync.Expansions.Core.Queue.Services;
using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Queue.Extensions;
using uSync.Publisher.Queue.Models;
using uSync.Publisher.Services;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

namespace uSync.Publisher.Queue.Processors
{

    internal class PublisherQueueProcessor : ISyncQueueProcessor
    {
        public string Name => "Publisher Queue Processor";

        public string Action => "usync-publish-action";

        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly GlobalSettings _globalSettings;

        /// <summary>
        /// Server-side hub context that pushes updates to the "queue" group; it is separate from
        /// the client connection built in GetSignalRHub.
        /// </summary>
        private readonly IHubContext<SyncHub> _hubContext;

        private readonly ISyncPublisherActionService _actionService;
        private readonly ISyncQueueService _queueService;
        private readonly IUserService _userService;

        public PublisherQueueProcessor(
            IHostingEnvironment hostingEnvironment,
            IOptions<GlobalSettings> globalSettings,
            IHubContext<SyncHub> hubContext,
            ISyncPublisherActionService actionService,
            ISyncQueueService queueService,
            IUserService userService)
        {
            _hostingEnvironment = hostingEnvironment;
            _globalSettings = globalSettings.Value;
            _hubContext = hubContext;
            _actionService = actionService;
            _queueService = queueService;
            _userService = userService;
        }

        public async Task<Attempt<QueueProcessingResult>> Process(QueuedItem item)
        {
            var request = JsonConvert.DeserializeObject<PublisherActionRequest>(item.Data);

            var umbracoUrl = GetUmbracoUrl();

            var user = _userService.GetByUsername(item.User);

            // await using disposes the client connection when the step ends, whether by return or
            // by exception.
            await using (var signalRConnection = await GetSignalRHub(umbracoUrl, item.ReferenceKey))
            {
                // The request carries this connection's id. The handlers set up in GetSignalRHub
                // forward the Update and Add messages this connection receives to the queue group.
                request.ClientId = signalRConnection.ConnectionId;
                request.IsBackgroundRequest = true;

                var result = await _actionService.PerformAction(request, "realtime", user);

                if (result.Success)
                {
                    var status = await ProcessResult(request, result);

                    // A Processing status falls through with no message and ends at the final
                    // Succeed; ProcessResult has already enqueued the next step.
                    if (status == BackgroundJobStatus.Complete || status == BackgroundJobStatus.Scheduled)
                    {
                        await _hubContext.SendMessage("queue",
                            new QueueUpdateMessage()
                            {
                                Method = "queue-complete",
                                Message = new QueueStatusMessage()
                                {
                                    Actions = result.Actions,
                                    Complete = true,
                                    Message = "Complete.",
                                },
                                RequestId = item.ReferenceKey
                            }
                        );

                        var response = new QueueProcessingResult(result.Message);
                        response.Complete = true;
                        response.Scheduled = status == BackgroundJobStatus.Scheduled;
                        // Taken from the "scheduled" attribute, or the current time when it is
                        // missing or does not parse.
                        response.ScheduledDate = GetScheduledDateFromRequest(request);
                        return Attempt.Succeed(response);
                    }
                }
                else
                {
                    // Title and Exception both come from result.Error.
                    await _hubContext.SendMessage("queue",
                        new QueueUpdateMessage()
                        {
                            RequestId = item.ReferenceKey,
                            Method = "queue-error",
                            Message = new QueueStatusError()
                            {
                                Exception = result.Error,
                                Title = result.Error.Message
                            }
                        }
                    );

                    var response = new QueueProcessingResult(result.Message);
                    response.Error = result.Error;
                    return Attempt.Fail(response);
                }
            }

            // Reached when the step succeeded but more work remains; the empty message marks an
            // intermediate step, not the end of the chain.
            return Attempt.Succeed(new QueueProcessingResult(""));
        }

        private async Task<BackgroundJobStatus> ProcessResult(PublisherActionRequest request, PublisherActionResult result)
        {
            // ProcessComplete ends the chain: no progress is sent and nothing is enqueued.
            if (result.ProcessComplete)
            {
                return BackgroundJobStatus.Complete;
            }

            // send update
            await SendProgress(request.Id, result);

            PublisherActionRequest nextRequest;

            if (result.ActionComplete)
            {
                // PrepareNextAction only calls PrepareNextRequest, so both branches build the same
                // kind of request.
                nextRequest = await PrepareNextAction(request, result);

            }
            else
            {
                nextRequest = await PrepareNextRequest(request, result);
            }


            // are we running a background task
            if (result.NextStepIsFirstRemote && request.Options.Attributes.ContainsKey("scheduled") && DateTime.TryParse((string)request.Options.Attributes["scheduled"], out DateTime scheduled))
            {
                // A scheduled follow-up is queued as non-interactive.
                _queueService.Enqueue(nextRequest, scheduled, false);
                return BackgroundJobStatus.Scheduled;
            }

            // Uses the overload with the minimum scheduled date and marks the follow-up
            // interactive.
            _queueService.Enqueue(nextRequest, true);
            return BackgroundJobStatus.Processing;
        }

        private DateTime GetScheduledDateFromRequest(PublisherActionRequest request)
        {
            var scheduled = DateTime.Now;

            if (request.Options.Attributes.ContainsKey("scheduled")
                && DateTime.TryParse((string)request.Options.Attributes["scheduled"], out var parsed))
            {
                scheduled = parsed;
            }

            return scheduled;
        }

        /// <summary>
        ///  send progress updates
        /// </summary>
        private async Task SendProgress(Guid requestId, PublisherActionResult result)
        {
            await _hubContext.SendMessage("queue", new QueueUpdateMessage()
            {
                Method = "progress",
                Message = result.Progress,
                RequestId = requestId
            });
        }

        private async Task<PublisherActionRequest> PrepareNextAction(PublisherActionRequest request, PublisherActionResult result)
        {
            return await PrepareNextRequest(request, result);
        }

        private async Task<PublisherActionRequest> PrepareNextRequest(PublisherActionRequest request, PublisherActionResult result)
        {
            // Mode, Server, Options and User come from the current request, so the "scheduled"
            // attribute and the user carry through every step. Position fields such as StepIndex,
            // PageNumber and HandlerFolder come from the result.
            return await Task.FromResult(new PublisherActionRequest()
            {
                Mode = request.Mode,
                Server = request.Server,
                Options = request.Options,

                Id = result.Id,
                ActionAlias = result.NextAction,
                Items = result.Items,
                StepIndex = result.StepIndex,
                PageNumber = result.NextPage,
                HandlerFolder = result.NextFolder,
                User = request.User,
                AdditionalData = result.AdditionalData
            });
        }

        private string GetUmbracoUrl()
        {
            // The trailing slash is trimmed so it is not doubled when the main URL is joined with
            // a back office path that starts with a slash.
            return $"{_hostingEnvironment.ApplicationMainUrl.AbsoluteUri.TrimEnd('/')}{_hostingEnvironment.GetBackOfficePath()}";
        }

        private async Task<HubConnection> GetSignalRHub(string url, Guid requestId)
        {
            var hubConnection = new HubConnectionBuilder()
                .WithUrl($"{url}/SyncHub")
                .Build();

            hubConnection.Closed += async (error) =>
            {
                // a connection closed by us (stopped or disposed) is not restarted.
                if (error is null) return;
                // Waits 0 to 4 whole seconds, because Next's upper bound of 5 is exclusive, and
                // then restarts.
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await hubConnection.StartAsync();
            };

            // messages from the other end
            hubConnection.On<uSyncUpdateMessage>("Update", async (msg) =>
            {
                await _hubContext.SendMessage("queue", new QueueUpdateMessage
                {
                    RequestId = requestId,
                    Method = "update",
                    Message = msg
                });
            });

            // Relays Add progress summaries in the same way, under the method name "add".
            hubConnection.On<uSync.BackOffice.Models.SyncProgressSummary>("Add", async (summary) =>
            {
                await _hubContext.SendMessage("queue", new QueueUpdateMessage
                {
                    RequestId = requestId,
                    Method = "add",
                    Message = summary
                });
            });

            try
            {
                await hubConnection.StartAsync();
            }
            catch
            {
                // If StartAsync fails, the connection is disposed here before rethrowing, because
                // the caller's await using never receives it.
                await hubConnection.DisposeAsync();
                throw;
            }

            return hubConnection;
        }
    }
}
