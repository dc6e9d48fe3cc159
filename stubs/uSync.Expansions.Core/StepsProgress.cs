// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the progress of an action through its steps.
namespace uSync.Expansions.Core.Models;

/// <summary>How far through its steps an action is.</summary>
public class SyncStepsProgress
{
    public string CurrentStepName { get; set; } = string.Empty;
    public int CurrentStepIndex { get; set; }
    public int StepCount { get; set; }
}
