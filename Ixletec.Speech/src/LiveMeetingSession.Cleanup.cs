using Ixletec.Core;

namespace Ixletec.Speech;

public sealed partial class LiveMeetingSession
{
    /// <summary>
    /// Tidies the turns in batches of <see cref="TranscriptCleaner.BatchSize"/>, each shown the
    /// <see cref="TranscriptCleaner.ContextLines"/> turns before it, and writes every cleaned line
    /// back only while its raw text is unchanged. Turns the model did not return stay pending.
    /// </summary>
    private async Task CleanAsync(MeetingDatabase db, IMeetingTextModel model, List<TurnRecord> turns,
        Dictionary<string, string> labels, TranscriptionLanguage language, Vocabulary vocabulary)
    {
        var cleaner = new TranscriptCleaner(model);
        foreach (var batch in turns.Chunk(TranscriptCleaner.BatchSize))
        {
            // Read for every batch, so the context shows what the batch before it just tidied.
            var all = WithoutEchoes(db.Turns(), Mode, Microphone);
            var context = all.TakeWhile(t => t.Id != batch[0].Id).TakeLast(TranscriptCleaner.ContextLines).ToList();
            var clean = await cleaner.CleanAsync(batch.ToList(),
                id => MeetingTimelineReader.DisplayName(id, labels, _localUserName, language, Mode),
                language, vocabulary, context: context,
                meetingTerms: TranscriptCleaner.MeetingTerms(all.Select(t => t.DisplayText))).ConfigureAwait(false);
            foreach (var t in batch)
                if (clean.TryGetValue(t.Id, out var text)) db.SetCleanText(text, t.Id, t.RawText);
        }
    }
}
