using System;
using System.Collections.Generic;
using System.Linq;

using Umbraco.Extensions;

using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Publishers;

namespace uSync.Publisher;

/// <summary>
///  some helpers to make working with actions easier.
/// </summary>
public static class ActionExtensions
{
    /// <summary>
    ///  tuns an action on/off (on = executes when you run the publisher..)
    /// </summary>
    public static void EnableAction(this List<PublisherAction> actions, string alias, bool enabled)
    {
        // An unknown alias is silently ignored.
        var action = actions.FirstOrDefault(x => x.Alias.InvariantEquals(alias));
        if (action != null) action.Enabled = enabled;
    }

    public static void EnableStep(this List<PublisherAction> actions, string alias, string stepAlias, bool enabled)
    {
        var action = actions.GetAction(alias);
        if (action == null) return;

        // Step aliases are matched case-sensitively, unlike action aliases.
        var step = action.Steps.FirstOrDefault(x => x.Alias == stepAlias);
        if (step == null) return;

        step.Enabled = enabled;
    }

    /// <summary>
    ///  find an action by its alias
    /// </summary>
    /// <param name="actions"></param>
    /// <param name="alias"></param>
    /// <returns></returns>
    public static PublisherAction? GetAction(this List<PublisherAction> actions, string alias)
        => actions.FirstOrDefault(x => x.Alias.InvariantEquals(alias));

    /// <summary>
    ///  gets the first (or define) action.
    /// </summary>
    public static PublisherAction? FindAction(this IEnumerable<PublisherAction> actions, string actionId)
    {
        // if nothing is provided just grab the first????
        if (string.IsNullOrEmpty(actionId)) return actions.FirstOrDefault();

        // Unlike GetAction, an unknown alias throws here instead of returning null. An empty id
        // returns the first action, or null if there are none.
        var action = actions.FirstOrDefault(x => x.Alias.InvariantEquals(actionId));

        if (action == null)
            throw new KeyNotFoundException(actionId);

        return action;
    }

    /// <summary>
    ///  get the actions from a mode, or throw as error
    /// </summary>
    public static IList<PublisherAction> TryGetActions(this ISyncPublisher publisher, PublishMode mode, SyncPublishServer server, IEnumerable<SyncItem> items, SyncPackOptions options)
    {
        var actions = publisher.GetActions(mode, server, items.Select(x => x.Udi), options);
        // A null or empty result throws, keyed by the server alias.
        if (actions == null || !actions.Any())
            throw new KeyNotFoundException(server.Alias);

        return actions.ToList();
    }

    /// <summary>
    ///  returns the next action to be run (if skip report is true, it will skip reports..)
    /// </summary>
    [Obsolete("Call with skipReport will remove in v12")]
    public static PublisherAction? GetNextAction(this IList<PublisherAction> actions, PublisherAction currentAction)
        => GetNextAction(actions, currentAction, false);

    /// <summary>
    ///  returns the next action to be run, optionally skipping reports if there is 
    ///  loads more at the end (clean, entity.call back up etc.)
    /// </summary>
    public static PublisherAction? GetNextAction(this IList<PublisherAction> actions, PublisherAction currentAction, bool skipReport)
    {
        // The current action is required, so null throws here.
        if (currentAction == null) throw new EntryPointNotFoundException("No Content");
        var nextIndex = actions.IndexOf(currentAction);

        // When currentAction is not in the list, IndexOf gives -1, so the first pass lands on
        // index 0. With skipReport, report actions are stepped over, and null comes back if only
        // reports remain after the current action.
        do
        {
            nextIndex++;
            if (nextIndex >= actions.Count)
                return null;

        } while (skipReport && actions[nextIndex].IsReportAction);

        return actions[nextIndex];
    }

    public static SyncPublisherStep GetStep(this PublisherAction action, int index)
    {
        if (index >= action.Steps.Count)
            throw new IndexOutOfRangeException($"{action.Name} does not contain {index} steps");

        return action.Steps[index];
    }

    /// <summary>
    ///  get the name of the current stage
    /// </summary>
    public static string GetStepName(this PublisherAction action, int index, string defaultName)
    {
        // Any exception while reading the steps falls back to the default name.
        try
        {
            if (action == null || !action.HasSteps()) return defaultName;
            if (index >= action.Steps.Count) return defaultName;

            return action.Steps[index].Name;
        }
        catch
        {
            return defaultName;
        }
    }

    public static bool HasSteps(this PublisherAction action)
        => action.Steps != null && action.Steps.Any();

    /// <summary>
    ///  counts how much of the action has run (based on steps and queued items)
    /// </summary>
    public static SyncStepsProgress UpdateProgress(this PublisherAction action, int currentStepIndex, SyncPackOptions options)
    {
        if (HasSteps(action) && currentStepIndex < action.Steps.Count)
        {

            // Only enabled steps count towards progress, and report steps are also left out when
            // the options skip reports.
            return action.Steps
                .Where(x => x.Enabled && (!options.SkipReport || !x.IsReportStep))
                .UpdateProgress(currentStepIndex);
        }

        // No steps, or an index past the end, gives an empty progress value.
        return new SyncStepsProgress();
    }
}
