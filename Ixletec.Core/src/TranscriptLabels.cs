namespace Ixletec.Core;

/// <summary>What names a transcript speaker, in the transcript's own language.</summary>
public static class TranscriptLabels
{
    /// <summary>What speaker clusters are called before anyone names them.</summary>
    public static string SpeakerPrefix(TranscriptionLanguage language) =>
        language == TranscriptionLanguage.German ? "Sprecher" : "Speaker";

    /// <summary>The person on the other end of a call, when every remote voice is one label.</summary>
    public static string RemoteLabel(TranscriptionLanguage language) =>
        language == TranscriptionLanguage.German ? "Weitere Teilnehmer" : "Other participant";

    /// <summary>
    /// The label of words not yet attributed to a person. Deliberately an absence rather than a
    /// guess at a neighbouring speaker.
    /// </summary>
    public static string UnidentifiedLabel(TranscriptionLanguage language) =>
        language == TranscriptionLanguage.German ? "Noch nicht zugeordnet" : "Not yet identified";

    /// <summary>Both languages' marker, for code that checks a label without knowing the transcript's.</summary>
    public static bool IsUnidentified(string label) =>
        UnidentifiedLabel(TranscriptionLanguage.German) == label ||
        UnidentifiedLabel(TranscriptionLanguage.English) == label;

    /// <summary>
    /// The labels that name someone, leaving out the unidentified marker. If none does, all the
    /// labels are returned as they are.
    /// </summary>
    public static System.Collections.Generic.List<string> People(System.Collections.Generic.IEnumerable<string> labels)
    {
        // labels is enumerated once; when every label is unidentified, that list comes back so
        // callers never get an empty result from a non-empty input.
        var all = labels.ToList();
        var named = all.Where(l => !IsUnidentified(l)).ToList();
        return named.Count > 0 ? named : all;
    }
}
