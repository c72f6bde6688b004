namespace Ixletec.Core;

/// <summary>
/// How far along a recording is, written as something a person can read.
///
/// The step and its counter are formatted here once, so every view shows them the same way.
/// </summary>
public sealed record MeetingProgress
{
    /// <summary>One job, and the order they run in when there is a text model to use.</summary>
    public enum Step { Words, Speakers, Notes }

    /// <summary>The order the steps run in.</summary>
    ///
    /// <param name="withTextModel">
    /// When there is no text model only words can be written, so the steps a person sees
    /// are not the jobs the worker happens to have queued.
    /// </param>
    public static Step[] Finishing(bool withTextModel) => withTextModel
        ? [Step.Words, Step.Speakers, Step.Notes]
        : [Step.Words];

    /// <summary>The steps a person re-picks, which never includes getting the words down again.</summary>
    public static readonly Step[] Rewriting = [Step.Speakers, Step.Notes];

    public MeetingProgress(Step step, IReadOnlyList<Step> steps)
    {
        Current = step;

        // A job that isn't on the list still reads sensibly, as the first step.
        var position = Math.Max(0, steps.ToList().IndexOf(step));
        // A step missing from the list gets IndexOf −1, which is clamped to 0. For example, Notes
        // in Rewriting is step 2 of 2, and Notes with Finishing(false) is step 1 of 1.
        Number = position + 1;
        // Keeps Total at least Number, so the counter never reads something like "step 3 of 2".
        Total = Math.Max(steps.Count, Number);
    }

    public Step Current { get; }
    public int Number { get; }
    public int Total { get; }

    /// <summary>The step, in words a non‑developer understands.</summary>
    public string Text => Current switch
    {
        Step.Words => "Getting every word down…",
        Step.Speakers => "Working out who said what…",
        _ => "Writing your notes…",
    };

    /// <summary>Which step this is, shown underneath the wait indicator.</summary>
    ///
    /// <remarks>
    /// Null when there is only one step, where a counter would say nothing.
    /// </remarks>
    public string? Counter => Total > 1 ? $"step {Number} of {Total}" : null;
}
