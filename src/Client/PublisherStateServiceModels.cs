/*
 * Holds the state saved between publish steps and the mappings around it. MakePublishRequest
 * combines the stored process with the chosen action's alias into a request; UpdateProcess copies
 * the response's next action, items, step position, progress and extra data back into the process.
 * ToState reduces a result to a small status with a one-line message for the caller.
 */
using System;
using System.Collections.Generic;

using uSync.BackOffice;
using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;
using uSync.Publisher.Models;

namespace uSync.Publisher.Client
{
    public class SyncActionProcess
    {
        public Guid Id { get; set; }
        public string? ActionAlias { get; set; }
        public string? Server { get; set; }

        public PublishMode Mode { get; set; }

        public IEnumerable<SyncItem>? Items { get; set; }

        public SyncActionStepInfo? Steps { get; set; }

        public SyncPackOptions? Options { get; set; }

        public SyncStepsProgress? Progress { get; set; }

        /// <summary>
        /// Starts as an empty dictionary so a new process always has extra data to send, even
        /// before any response.
        /// </summary>
        public Dictionary<string, object?> AdditionalData {get;set;} = new();
    }

    internal static class SyncActionProcessExtensions
    {
        /// <summary>
        /// Replaces fields wholesale rather than merging: NextPage becomes PageNumber and
        /// NextFolder becomes HandlerFolder in a fresh step info, and AdditionalData is swapped for
        /// the response's dictionary.
        /// </summary>
        public static void UpdateProcess(this SyncActionProcess process, PublisherActionResult response)
        {
            process.Id = response.Id;
            process.ActionAlias = response.NextAction;
            process.Items = response.Items;
            process.Steps = new SyncActionStepInfo()
            {
                StepIndex = response.StepIndex,
                PageNumber = response.NextPage,
                HandlerFolder = response.NextFolder,
            };
            process.Progress = response.Progress;
            process.AdditionalData = response.AdditionalData;
        }

        /// <summary>
        /// Reads process.Steps without a null check, so Steps must be set; Intiailize and
        /// UpdateProcess both assign it.
        /// </summary>
        public static PublisherActionRequest MakePublishRequest(this SyncActionProcess process, PublisherAction action) 
        {
            return new PublisherActionRequest()
            {
                Id = process.Id,

                Server = process.Server,
                Mode = process.Mode,
                Items = process.Items,
                ActionAlias = action.Alias,

                StepIndex = process.Steps.StepIndex,
                HandlerFolder = process.Steps.HandlerFolder,
                PageNumber = process.Steps.PageNumber,

                Options = process.Options,
                AdditionalData = process.AdditionalData,
            };
        }
    }

    public class SyncActionViewInfo
    {
        public bool Show { get; set; }
        public string Path { get; set; } = string.Empty;
    }

    public class SyncActionStepInfo
    {
        public int StepIndex { get; set; }
        public int PageNumber { get; set; }
        public string HandlerFolder { get; set; } = string.Empty;
    }

    public class SyncActionState
    {
        public bool Sucess { get; set; }
        public bool IsComplete { get; set; }
        public bool ActionComplete { get; set; }

        public string? Message { get; set; }
    }

    internal static class SyncActionStateExtensions
    {
        /// <summary>
        /// Example: NextAction "import", StepIndex 2, step name "Items", NextPage 1, no error,
        /// CountChanges() of 3 and Count of 5 give "[import] 2 Items 1 [](3/5 changes)". A null
        /// Actions list reports 0/0.
        /// </summary>
        public static SyncActionState ToState(this PublisherActionResult result)
            => new SyncActionState
            {
                Sucess = result.Success,
                IsComplete = result.ProcessComplete,
                ActionComplete = result.ActionComplete,
                Message = $"[{result.NextAction}] {result.StepIndex} {result.Progress?.CurrentStepName} {result.NextPage} [{result.Error?.Message}]({result.Actions?.CountChanges() ?? 0}/{result.Actions?.Count ?? 0} changes)"
            };
    }
}
