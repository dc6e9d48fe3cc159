/*
 * Turns a publisher action request into a queued item, and hands it to the queue service or the
 * log entry service or saves it to history. Both Enqueue overloads and QueueJob build their item
 * through ToQueuedItem. ToQueuedItem makes a display label and stores the whole request as JSON in
 * Data, so the processor that handles the same action string can rebuild the request. The overload
 * without a date uses the library's minimum scheduled date.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Queue.Models;
using uSync.Expansions.Core.Queue.Services;
using uSync.Publisher.Models;

namespace uSync.Publisher.Queue.Extensions
{
    public static class QueueServiceExtensions
    {
        public static void Enqueue(this ISyncQueueService queueService, PublisherActionRequest request, bool interactive)
        {
            // The library's minimum scheduled date is passed in place of a caller-supplied time.
            queueService.Enqueue(request, uSyncExpansions.Queue.ScheduledMinDate, interactive);
        }

        public static void Enqueue(this ISyncQueueService queueService, PublisherActionRequest request, DateTime scheduled, bool interactive)
        {
            queueService.Enqueue(request.ToQueuedItem(scheduled, interactive));
            return;
        }


        /// <summary>
        ///  Make a queued job for the publisher action
        /// </summary>
        public static void QueueJob(this ISyncLogEntryService queueJobService, PublisherActionRequest request, DateTime scheduled, bool interactive, bool isScheduled)
        {
            // isScheduled only picks the log status, Scheduled when true and Queued otherwise; the
            // same item is built either way.
            queueJobService.AddAndQueue(request.ToQueuedItem(scheduled, interactive), isScheduled ? LogEntrtyStatus.Scheduled : LogEntrtyStatus.Queued, true);
        }

        public static QueuedItem ToQueuedItem(this PublisherActionRequest request, DateTime scheduled, bool interactive)
        {
            var label = $"{request.Mode} - {request.Server} - ";
            // Example: Mode "push", Server "live" and three items give "push - live - 3 items".
            // One item gives its Name, and no items leave the label ending in "- ".
            label += request.Items.Count() > 1
                ? $"{request.Items.Count()} items"
                : request.Items.FirstOrDefault()?.Name ?? "";

            // Only the first item's flags are checked. With no items the null-conditional yields
            // null, which is not equal to true, so nothing is appended.
            if (request.Items.FirstOrDefault()?.Flags.HasFlag(uSync.Core.Dependency.DependencyFlags.IncludeChildren) == true)
                label += " & children";

            return new QueuedItem()
            {
                ReferenceKey = request.Id,
                Action = "usync-publish-action",

                Name = label,
                Priority = 1,
                Submitted = DateTime.Now,
                Scheduled = scheduled,

                User = request.User,

                Data = JsonConvert.SerializeObject(request),
                Interactive = interactive
            };
        }

        public static void SaveRequest(this ISyncLogHistoryService historyService, PublisherActionRequest request)
        {
            // Stored under the request Id with a fixed file name, so a second save for the same Id
            // uses the same name.
            historyService.SaveToHistory(request.Id, "_request.json", JsonConvert.SerializeObject(request));
        }
    }
}
