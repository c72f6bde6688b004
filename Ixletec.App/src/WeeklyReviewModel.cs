using Ixletec.Core;

namespace Ixletec.App;

/// <summary>The shared state of the weekly review: which seven days are being looked at and what about
/// them is written down.</summary>
public sealed class WeeklyReviewModel
{
    readonly AppSettings _settings = AppSettings.Shared;
    readonly WeeklyReview.Store _reviews = new();

    /// <summary>The seven days the page is showing; the current week by default, moved by Show and Move.</summary>
    public WeeklyReview.Week Week { get; private set; } = WeeklyReview.Containing(DateTime.Now);

    /// <summary>What has been written about that week, or nothing when it has not been written yet.</summary>
    public WeeklyReview.Saved? Saved { get; private set; }

    /// <summary>The key of the week being written while the model is working; nothing otherwise.</summary>
    public string? Writing { get; private set; }

    /// <summary>Why the last attempt failed; cleared by looking at another week.</summary>
    public string? Error { get; private set; }

    /// <summary>Raised whenever what to show may have changed: a week moved to, writing begun or
    /// finished.</summary>
    public event Action? Changed;

    /// <summary>
    /// Private, so the only instance is Shared; the current week's saved review is loaded from the
    /// start.
    /// </summary>
    WeeklyReviewModel() => Saved = _reviews.Load(Week);

    /// <summary>True when a cloud text model is set up to write with. Asked when the button is drawn,
    /// so it is never stale.</summary>
    public bool CanWrite => _settings.SummaryBackend == SummaryBackend.Endpoint && _settings.TextEndpoint.Problem is null;

    /// <summary>True while the model is answering for the week now on screen.</summary>
    public bool IsWritingShownWeek => Writing == WeeklyReview.Key(Week);

    /// <summary>Moves to another week and loads what was kept for it.</summary>
    public void Show(WeeklyReview.Week week)
    {
        Week = week;
        Saved = _reviews.Load(week);
        Error = null;
        Changed?.Invoke();
    }

    /// <summary>Steps the page a number of weeks back or forward.</summary>
    public void Move(int weeks) => Show(WeeklyReview.Moved(Week, weeks));

    /// <summary>Writes the review of the week on screen from its meetings, as given. Refuses with
    /// nothing while another week is in flight, and when there is nothing to write from.</summary>
    public async Task WriteAsync(List<MeetingLibraryContext.Entry> meetings)
    {
        // A second call while anything is being written returns at once, even for a different
        // week, so only one request is ever out.
        if (Writing != null || meetings.Count == 0) return;
        if (!CanWrite)
        {
            Error = "Choose a text model under Settings › Models › Text to write the review.";
            Changed?.Invoke();
            return;
        }

        // Week is captured now; the user may move to another week before the model answers, and
        // the result must go to the week it was asked for.
        var week = Week;
        var key = WeeklyReview.Key(week);
        var userName = _settings.LocalUserName;
        Writing = key;
        Error = null;
        Changed?.Invoke();
        try
        {
            var written = await NotesModel.RunAsync(_settings, "Weekly review", async (client, limit, t) =>
                WeeklyReview.Cleaned(await client.CompleteAsync(
                    WeeklyReview.Prompt(meetings, week, userName, limit), t).ConfigureAwait(false)),
                240);
            // Thrown so that an empty answer goes through the same catch and fills Error, instead
            // of being saved as a blank review.
            if (written.Length == 0) throw new PolishException("The text model wrote nothing.");

            var saved = new WeeklyReview.Saved
            {
                Week = key,
                Written = DateTimeOffset.Now,
                Fingerprint = WeeklyReview.Fingerprint(meetings),
                MeetingIds = meetings.Select(m => m.Id).ToList(),
                Markdown = _settings.Vocabulary.Apply(written),
            };
            // A failure to save is only logged. The text is still shown for this session, and no
            // Error is raised.
            try { _reviews.Save(saved); }
            catch (Exception saveError) { Log.File($"weekly review: could not keep {key}: {saveError.Message}"); }

            // The page may have moved away while the model was thinking; the note is kept either
            // way, so only the week it came back for is updated here.
            if (WeeklyReview.Key(Week) == key) Saved = saved;
            Log.File($"weekly review: {key} written from {meetings.Count} meetings");
        }
        catch (Exception error)
        {
            Log.File($"weekly review: {key} failed: {error.Message}");
            // A failure for a week the page has left is only logged, so it is not shown against
            // the wrong week.
            if (WeeklyReview.Key(Week) == key) Error = error.Message;
        }
        finally
        {
            // This runs on success and on failure alike, so Writing never stays set and the button
            // is released.
            Writing = null;
            Changed?.Invoke();
        }
    }

    /// <summary>The one model used whichever screen is looking, so a week in flight only ever
    /// happens once.</summary>
    public static WeeklyReviewModel Shared { get; } = new();
}
