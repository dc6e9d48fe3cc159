// Stand-in for Jumoo.Processing.Core (the maker's processing library): helpers that switch a strategy's actions and steps on or off.
using Jumoo.Processing.Core.Processing.Interfaces;

namespace Jumoo.Processing.Core.Processing.Extensions;

/// <summary>Extensions on a strategy's list of actions.</summary>
public static class ProcessingActionExtensions
{
    /// <summary>Enables or disables the action with the alias.</summary>
    public static void EnableAction(this IEnumerable<IProcessingAction> actions, string alias, bool enabled)
    {
        foreach (var action in actions.Where(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)))
        {
            action.Enabled = enabled;
        }
    }

    /// <summary>Enables or disables a step within the action with the alias.</summary>
    public static void EnableStep(this IEnumerable<IProcessingAction> actions, string actionAlias, string stepAlias, bool enabled)
    {
        foreach (var action in actions.Where(x => x.Alias.Equals(actionAlias, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var step in action.Steps.Where(x => x.Alias.Equals(stepAlias, StringComparison.OrdinalIgnoreCase)))
            {
                step.Enabled = enabled;
            }
        }
    }
}
