// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the pipeline options of a pack.
using Jumoo.Processing.Core.Processing.Interfaces;

using uSync.Core.Sync;

namespace uSync.Expansions.Core.Strategies.Models;

/// <summary>Pipeline options of a pack: the items being packed and extra data passed along.</summary>
public class SyncPackProcessingOptions : IProcessingOptions
{
    public List<SyncItem> Items { get; set; } = [];
    public Dictionary<string, object?>? AdditionalData { get; set; }
}
