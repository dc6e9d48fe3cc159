using Microsoft.Extensions.Logging;

using uSync.Publisher.Models;
using uSync.Publisher.Services;
namespace uSync.Publisher.Extensions;

/// <summary>
///  help with increnting the page and step numbers (used in the apis)
/// </summary>
internal static class uSyncControllerHelpers
{
    [Obsolete("Pass skip report will remove in v12")]
    public static void IncrementStep(this PublisherActionResult result, PublisherAction action, int stepIndex)
        => IncrementStep(result, action, stepIndex, false);

    /// <summary>
    ///  increment the current step.
    /// </summary>
    public static void IncrementStep(this PublisherActionResult result, PublisherAction action, int stepIndex, bool skipReport)
    {
        // move to the next step
        result.StepIndex = stepIndex;

        // were we're at the last step, say we're complete and start again.
        if (result.StepIndex >= action.Steps.Count)
        {
            // Passing the last step marks the action complete and resets the index to 0, so the
            // next run starts at the first step.
            result.ActionComplete = true;
            result.StepIndex = 0;
            return;
        }

        while (true)
        {
            // The index moves on only once every page of the current step is processed.
            if (result.AllPagesProcessed)
                result.StepIndex += 1;

            if (result.StepIndex >= action.Steps.Count)
            {
                result.ActionComplete = true;
                result.StepIndex = 0;
                return;
            }

            var step = action.Steps[result.StepIndex];
            if (skipReport && step.IsReportStep)
                continue;

            if (step.Enabled) break;
        }
    }

    public static void CheckForRemoteStep(this PublisherActionResult result, PublisherAction action)
    {
        // Guards against a null action or an index past the last step; in those cases
        // NextStepIsFirstRemote keeps its old value.
        if (action != null && action.HasSteps() && result.StepIndex < action.Steps.Count)
            result.NextStepIsFirstRemote = action.Steps[result.StepIndex].IsFirstRemoteStep;
    }

    /// <summary>
    ///  if all pages are processed, we want to reset the paging on the next call - to start back at zero.
    /// </summary>
    public static void IncrementPageNumber(this PublisherActionResult result, int pass)
    {
        if (result.AllPagesProcessed || result.ResetPaging)
        {
            result.NextPage = 0;
            return;
        }

        // A NextPage of 0 means no page is set yet, so it becomes pass + 1 (pass 2 gives page 3).
        if (result.NextPage == 0)
            result.NextPage = pass + 1;
    }

    public static void EnsureRequest(this PublisherActionRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));
    }

    public static void SetNewRequestId(this PublisherActionRequest request)
        => request.Id = Guid.NewGuid();

}
