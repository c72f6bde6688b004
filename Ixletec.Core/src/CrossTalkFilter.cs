using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// Drops microphone text that is really the call echoing back.
///
/// With speakers on the desk the call's own voice re-enters the microphone:
/// the remote ASR hears it from the call audio, and the local ASR hears it
/// from the air. The microphone text then reads as a new turn that never
/// happened. The echo can only be recognised where the two transcripts are
/// compared, because a single channel cannot tell an echo from a turn. Two
/// people repeating each other within a few seconds would be misfiltered.
/// </summary>
public sealed record CrossTalkFilter(
	double SimilarityThreshold = 0.45,
	double MaxTimeOffset = 4.0,
	int MinimumSharedWords = 2)
{
	/// <summary>
	/// Words that echo comparison must not treat as strong evidence.
	///
	/// Two sentences share these by accident far more often than any other
	/// words. They still take part in the ratio, but at
	/// <see cref="FunctionWordWeight"/> instead of a full word, and
	/// <see cref="SharedContentWords"/> leaves them out.
	///
	/// The second list is English, since recognisers may transcribe into it
	/// alongside the language actually spoken.
	/// </summary>
	internal static readonly HashSet<string> FunctionWords = new(StringComparer.Ordinal)
	{
		// German.
		"aber", "alle", "allem", "allen", "aller", "alles", "als", "also",
		"auch", "auf", "aus", "bei", "beim", "bin", "bis", "bist", "dann",
		"das", "dass", "dem", "den", "denn", "der", "des", "dich", "die",
		"dies", "diese", "diesem", "diesen", "dieser", "dieses", "dir",
		"doch", "dort", "durch", "ein", "eine", "einem", "einen", "einer",
		"eines", "etwas", "euch", "euer", "für", "gibt", "habe", "haben",
		"hast", "hat", "hatte", "hier", "ich", "ihm", "ihn", "ihr", "ihre",
		"ihrem", "ihren", "ihrer", "immer", "ist", "jetzt", "kann", "kein",
		"keine", "können", "man", "mal", "mehr", "mein", "meine", "mich",
		"mir", "mit", "muss", "nach", "nein", "nicht", "nichts", "noch",
		"nun", "nur", "oder", "ohne", "schon", "sehr", "sein", "seine",
		"sich", "sie", "sind", "so", "über", "uns", "unser", "und", "von",
		"vom", "vor", "war", "waren", "was", "weil", "wenn", "wer", "wie",
		"wir", "wird", "wo", "zum", "zur", "genau", "halt", "eben", "einfach",
		"okay",
		// English.
		"about", "all", "and", "any", "are", "but", "can", "did", "does",
		"for", "from", "had", "has", "have", "her", "him", "his", "how",
		"its", "just", "not", "now", "our", "out", "she", "that", "the",
		"their", "them", "then", "there", "they", "this", "was", "were",
		"what", "when", "which", "who", "will", "with", "would", "yes",
		"you", "your", "yeah",
	};

	/// <summary>
	/// Shared words from which the unweighted ratio alone may mark a line as
	/// an echo, even when none of the shared words carries content.
	/// </summary>
	private const int ManySharedWords = 5;

	/// <summary>
	/// What a function word weighs in <see cref="Similarity"/>, against one
	/// for any other word.
	/// </summary>
	private const double FunctionWordWeight = 0.25;

	/// <summary>
	/// Keyed by turn id and static, so a turn removed again on a later pass, even by another filter
	/// instance, is logged only the first time.
	/// </summary>
	private static readonly ConcurrentDictionary<string, byte> Reported = new();
	private static readonly Regex NonAlnum = new(@"[^\p{L}\p{N}]+");

	private readonly record struct Utterance(double Start, double End, string Text)
	{
		public static Utterance Of(TurnRecord t) => new(t.StartMs / 1000.0, t.EndMs / 1000.0, t.DisplayText);
		public static Utterance Of(TranscriptSegment s) => new(s.Start, s.End, s.Text);
	}

	/// <summary>
	/// A null echoPossible judges every microphone segment; with no system-audio segment at all the
	/// input list comes back as it is, not a copy.
	/// </summary>
	public List<TranscriptSegment> Filter(List<TranscriptSegment> segments, Func<double, double, bool>? echoPossible = null)
	{
		var remote = segments.Where(s => s.Track == AudioTrack.SystemAudio).Select(Utterance.Of).ToList();
		if (remote.Count == 0) return segments;
		return segments.Where(segment =>
		{
			if (segment.Track != AudioTrack.Microphone) return true;
			// A segment outside any stretch where echo was possible is kept without comparing
			// words.
			if (echoPossible is not null && !echoPossible(segment.Start, segment.End)) return true;
			var candidate = Utterance.Of(segment);
			return !remote.Any(r => IsEcho(candidate, r));
		}).ToList();
	}

	/// <summary>
	/// Removes microphone turns that read as the call's echo, logging each
	/// removed turn once.
	/// </summary>
	public List<TurnRecord> Filter(List<TurnRecord> turns, MicrophoneTimeline? microphone = null)
	{
		var remote = turns.Where(t => t.Source == AudioTrack.SystemAudio).Select(Utterance.Of).ToList();
		if (remote.Count == 0) return turns;
		return turns.Where(turn =>
		{
			if (turn.Source != AudioTrack.Microphone) return true;
			// Only where the call's playback may have reached the microphone; see MicrophoneTimeline.MayEcho.
			if (microphone is not null && !microphone.MayEcho(turn.StartMs, turn.EndMs)) return true;
			var candidate = Utterance.Of(turn);
			var echo = remote.FirstOrDefault(r => IsEcho(candidate, r));
			// Utterance is a struct, so FirstOrDefault yields a default with null Text when
			// nothing matches; that null means no echo.
			if (echo.Text is null) return true;
			if (Reported.TryAdd(turn.Id, 0))
				Log.File($"microphone line {turn.Id} taken for the call's echo: \"{Clip(candidate.Text)}\" ~ \"{Clip(echo.Text)}\"");
			return false;
		}).ToList();
	}

	/// <summary>
	/// The microphone segments that read as call audio rather than a turn.
	/// </summary>
	public List<TranscriptSegment> Echoes(List<TranscriptSegment> segments)
	{
		// Matches by identity, not text: a dropped microphone segment is reported even when its
		// text equals that of a kept segment.
		var kept = Filter(segments).ToHashSet<TranscriptSegment>(ReferenceEqualityComparer.Instance);
		return segments.Where(s => s.Track == AudioTrack.Microphone && !kept.Contains(s)).ToList();
	}

	private bool IsEcho(Utterance microphone, Utterance remote)
	{
		// Overlap test with MaxTimeOffset slack on both sides; with 4 s, a microphone line
		// starting 3.9 s after the remote line ended is still compared.
		if (microphone.Start > remote.End + MaxTimeOffset || remote.Start > microphone.End + MaxTimeOffset)
			return false;
		var shared = SharedWords(microphone.Text, remote.Text);
		// Counts every shared token, function words included; below MinimumSharedWords the ratio
		// is not computed at all.
		if (shared < MinimumSharedWords) return false;

		// The weighted ratio counts only when a shared word carries content.
		if (SharedContentWords(microphone.Text, remote.Text) >= 1
			&& Similarity(microphone.Text, remote.Text) >= SimilarityThreshold)
			return true;

		// Many shared words may stand on their own, weighed without regard to function words.
		return shared >= ManySharedWords
			&& PlainSimilarity(microphone.Text, remote.Text) >= SimilarityThreshold;
	}

	/// <summary>Share of the shorter line's tokens found in the other, every token weighing the same.</summary>
	private static double PlainSimilarity(string a, string b)
	{
		var left = Tokenise(a);
		var right = Tokenise(b);
		// Divides by the shorter line: "we ship the release friday" against "ship the release"
		// gives 3 / 3 = 1.0.
		return left.Count == 0 || right.Count == 0
			? 0 : (double)Shared(left, right).Count / Math.Min(left.Count, right.Count);
	}

	/// <summary>
	/// Membership is ordinal and exact, so it holds only because Tokenise lower-cases first.
	/// </summary>
	private static double Weight(string word) => FunctionWords.Contains(word) ? FunctionWordWeight : 1;

	public static double Similarity(string a, string b)
	{
		var left = Tokenise(a);
		var right = Tokenise(b);
		if (left.Count == 0 || right.Count == 0) return 0;
		var shared = Shared(left, right);
		// Against the shorter utterance, not the union: an ASR line that splits
		// one microphone sentence in two leaves both halves accounted for, and
		// unioning the pair in the shared count's term shrinks the ratio by
		// exactly that count.
		return shared.Sum(Weight) / Math.Min(left.Sum(Weight), right.Sum(Weight));
	}

	public static int SharedWords(string a, string b) => Shared(Tokenise(a), Tokenise(b)).Count;

	/// <summary>The shared words that carry the sentence, by the same test <see cref="Similarity"/> weighs by.</summary>
	public static int SharedContentWords(string a, string b) =>
		Shared(Tokenise(a), Tokenise(b)).Count(w => !FunctionWords.Contains(w));

	/// <summary>
	/// Multiset intersection: a word counts as often as it appears in both, so "yes yes yes"
	/// against "yes" shares one, not three. Runs in lhs × rhs time.
	/// </summary>
	private static List<string> Shared(List<string> lhs, List<string> rhs)
	{
		var pool = new List<string>(rhs);
		var shared = new List<string>();
		foreach (var word in lhs)
		{
			var index = pool.IndexOf(word);
			if (index < 0) continue;
			pool.RemoveAt(index);
			shared.Add(word);
		}
		return shared;
	}

	private static string Clip(string text) => text.Length > 60 ? text[..60] + "…" : text;

	/// <summary>
	/// Splits on any run of non-letter, non-digit characters and drops tokens of one or two
	/// characters, so "ok", "ja" and "is" never count.
	/// </summary>
	private static List<string> Tokenise(string text) =>
		NonAlnum.Split(text.ToLowerInvariant()).Where(w => w.Length > 2).ToList();
}
