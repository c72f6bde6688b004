using Ixletec.Core;
using Xunit;

namespace Ixletec.Tests;

public class CoreTests
{
    [Fact]
    public void MeetingRowsAreReadBackAsATranscript()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var db = new MeetingDatabase(dir, "M1");
        db.CreateMeeting("Weekly", DateTimeOffset.Now, "Ann");
        db.Insert(new AudioSegmentRecord { Source = AudioTrack.Microphone, StartMs = 0, EndMs = 1800 });
        db.Upsert([
            new TurnRecord { Source = AudioTrack.Microphone, SpeakerId = "LOCAL_USER", StartMs = 0, EndMs = 1800, RawText = "we ship on friday" },
            new TurnRecord { Source = AudioTrack.SystemAudio, SpeakerId = "SPEAKER_00", StartMs = 2000, EndMs = 4000, RawText = "Sounds good to me." },
        ]);
        var vocabulary = new Vocabulary { Terms = [new Vocabulary.Term { Heard = "friday", Written = "Friday" }] };

        var transcript = new MeetingTimelineReader(db).Transcript("M1", "Weekly", DateTimeOffset.Now, "Ann",
            TranscriptionLanguage.English, MeetingMode.InPerson, vocabulary: vocabulary);

        Assert.Equal(["we ship on Friday", "Sounds good to me."], transcript.Segments.Select(s => s.Text));
        Assert.Equal("Ann", transcript.Segments[0].Speaker);
    }

    [Fact]
    public void VocabularyReplacesWholeTermsIgnoringCase()
    {
        var vocabulary = new Vocabulary
        {
            Terms = [new() { Heard = "stack it", Written = "STACKIT" }, new() { Heard = "Ixletec", Written = "Ixletec" }],
        };

        Assert.Equal("Deploy on STACKIT with Ixletec, not stackitude.",
            vocabulary.Apply("Deploy on Stack.It with IXLETEC, not stackitude."));
        Assert.Equal("", vocabulary.Apply(""));
        Assert.Equal(vocabulary with { Terms = [.. vocabulary.Terms] }, vocabulary);
    }

    [Fact]
    public void FolderMovesOverrideTheCustomerFolder()
    {
        var folders = new MeetingFolders();
        var acme = folders.Create("Acme")!;
        var other = folders.Create("Other")!;
        Assert.Null(folders.Create("ACME"));

        Assert.Same(acme, folders.FolderFor("m1", "acme"));
        folders.Move("m1", other.Id);
        Assert.Same(other, folders.FolderFor("m1", "acme"));
        folders.Move("m1", null);
        Assert.Null(folders.FolderFor("m1", "acme"));
        Assert.False(folders.Rename(other.Id, "acme"));
    }

    [Fact]
    public void TheSpokenLanguageIsReadFromTheWordsWhenNoneIsReported()
    {
        Assert.Equal(TranscriptionLanguage.German,
            SpokenLanguage.Resolve("kannst du mir bitte die Zahlen schicken", null, TranscriptionLanguage.Auto, TranscriptionLanguage.English));
        Assert.Equal(TranscriptionLanguage.English,
            SpokenLanguage.Resolve("can you send me the numbers please", null, TranscriptionLanguage.Auto, TranscriptionLanguage.German));
        // Too little to go on: the last dictation's language stays.
        Assert.Equal(TranscriptionLanguage.German, SpokenLanguage.Resolve("Okay.", null, TranscriptionLanguage.Auto, TranscriptionLanguage.German));
    }
}
