/*
 * Checks two text rules on their own, with no data folder: vocabulary substitution and
 * spoken-language detection.
 */
using Ixletec.Core;
using Xunit;

namespace Ixletec.Tests;

public class CoreTests
{
    [Fact]
    public void VocabularyReplacesWholeTermsIgnoringCase()
    {
        var vocabulary = new Vocabulary
        {
            Terms = [new() { Heard = "stack it", Written = "STACKIT" }, new() { Heard = "Ixletec", Written = "Ixletec" }],
        };

        // Case and the dot in "Stack.It" don't stop a match, but "stackitude" is left alone
        // because a term must stand as a whole word.
        Assert.Equal("Deploy on STACKIT with Ixletec, not stackitude.",
            vocabulary.Apply("Deploy on Stack.It with IXLETEC, not stackitude."));
        Assert.Equal("", vocabulary.Apply(""));
    }

    [Fact]
    public void TheSpokenLanguageIsReadFromTheWordsWhenNoneIsReported()
    {
        // With Auto chosen and no reported language, the words alone pick German over the previous
        // English.
        Assert.Equal(TranscriptionLanguage.German,
            SpokenLanguage.Resolve("kannst du mir bitte die Zahlen schicken", null, TranscriptionLanguage.Auto, TranscriptionLanguage.English));
        // Too little to go on: the last dictation's language stays.
        Assert.Equal(TranscriptionLanguage.German, SpokenLanguage.Resolve("Okay.", null, TranscriptionLanguage.Auto, TranscriptionLanguage.German));
    }
}
