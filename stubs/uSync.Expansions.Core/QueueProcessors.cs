// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the interface of the background queue's processors.
using Umbraco.Cms.Core;

using uSync.Expansions.Core.Queue.Models;

namespace uSync.Expansions.Core.Queue.Processors;

/// <summary>Processes the queued items of one action.</summary>
public interface ISyncQueueProcessor
{
    string Name { get; }

    /// <summary>The <see cref="QueuedItem.Action"/> this processor handles.</summary>
    string Action { get; }

    Task<Attempt<QueueProcessingResult>> Process(QueuedItem item);
}
