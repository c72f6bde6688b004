namespace Ixletec.Core;

/// <summary>
/// What the call's playback was routed to, and when, and when dictation
/// ran — shared between the parts that learn the route and the cleaning
/// pass that needs to judge an echo.
///
/// Played through speakers, the call can come around to the microphone;
/// through a headset or earpiece it normally does not.
/// </summary>
public sealed class MicrophoneTimeline
{
	public enum Route { Speakers, Headphones, Unknown }

	private readonly List<Span> _spans;

	public MicrophoneTimeline(Route route = Route.Unknown) =>
		_spans = [new Span { FromMs = 0, Route = route }];

	public Route Current
	{
		// Spans are only ever added, so Count is never zero after construction.
		get { lock (_gate) return _spans.Count == 0 ? Route.Unknown : _spans[^1].Route; }
	}

	/// <summary>
	/// Clamping to the last span's start keeps spans ordered by FromMs even when a route change
	/// arrives out of time order, which MayEcho's end computation relies on.
	/// </summary>
	public void SetRoute(Route route, int atMs) { lock (_gate) _spans.Add(new Span { FromMs = Math.Max(atMs, _spans.Count == 0 ? 0 : _spans[^1].FromMs), Route = route }); }

	/// <summary>
	/// Marks the current span as one in which a leftover of the call's
	/// playback has actually been heard.
	/// </summary>
	public void MarkEchoHeard() { lock (_gate) { if (_spans.Count > 0) _spans[^1].EchoHeard = true; } }

	/// <summary>
	/// Whether the call's playback may have entered the microphone anywhere
	/// along this stretch: any span not on headphones does, and a headphone
	/// span does once an echo has been heard in it.
	/// </summary>
	public bool MayEcho(int fromMs, int toMs)
	{
		lock (_gate)
			for (var i = 0; i < _spans.Count; i++)
			{
				var span = _spans[i];
				// A span lasts until the next one starts; the last is open-ended.
				var end = i + 1 < _spans.Count ? _spans[i + 1].FromMs : int.MaxValue;
				// Unknown routes count as possibly echoing, like speakers.
				if (span.FromMs <= toMs && end > fromMs && (span.Route != Route.Headphones || span.EchoHeard))
					return true;
			}
		return false;
	}

	/// <summary>
	/// When dictation began and ended, open-ended while it is still running.
	/// </summary>
	private readonly object _gate = new();
	private readonly List<(int From, int? Until)> _dictations = [];
	/// <summary>
	/// A second begin while one dictation is open is ignored, so dictations never nest.
	/// </summary>
	public void BeginDictation(int atMs) { lock (_gate) { if (_dictations.Count > 0 && _dictations[^1].Until is null) return; _dictations.Add((atMs, null)); } }
	/// <summary>
	/// An end with no open dictation is ignored; an end before its start is clamped to a
	/// zero-length dictation.
	/// </summary>
	public void EndDictation(int atMs) { lock (_gate) { if (_dictations.Count == 0 || _dictations[^1].Until is not null) return; var (from, _) = _dictations[^1]; _dictations[^1] = (from, Math.Max(atMs, from)); } }

	/// <summary>
	/// Whether more than <see cref="DictationShare"/> of the stretch fell
	/// inside dictation, each dictation widened by
	/// <see cref="DictationSlackMs"/> on both sides.
	/// </summary>
	public const double DictationShare = 0.5;
	public const int DictationSlackMs = 300;
	public bool IsDictation(int fromMs, int toMs)
	{
		lock (_gate)
		{
			// At least 1 ms, so a zero or negative stretch does not divide by zero.
			var length = Math.Max(1, toMs - fromMs);
			var covered = 0L;
			foreach (var (from, until) in _dictations)
			{
				var overlapFrom = Math.Max(fromMs, from - DictationSlackMs);
				// An open dictation runs to the end of int range; computed in long so adding the
				// slack cannot overflow.
				var overlapUntil = Math.Min(toMs, (until ?? int.MaxValue - DictationSlackMs) + (long)DictationSlackMs);
				if (overlapUntil > overlapFrom) covered += overlapUntil - overlapFrom;
			}
			// Overlapping dictations are each counted, so covered can exceed the stretch length.
			return (double)covered / length > DictationShare;
		}
	}

	// Read from names because that is what often says what a device is:
	// endpoints are named "Kopfhörer", "Lautsprecher", "In-Ear", and
	// Bluetooth headsets nondescriptly enough that the transport type alone
	// misjudges them.
	private static readonly string[] HeadphoneWords = ["headphone", "kopfhörer", "kopfhoerer", "airpods", "headset", "earbud", "earphone", "buds", "beats", "in-ear"];
	/// <summary>
	/// Matched as substrings, so " tv" keeps its leading space to avoid matching inside other
	/// words.
	/// </summary>
	private static readonly string[] SpeakerWords = ["speaker", "lautsprecher", "homepod", "soundlink", "boom", "display", "monitor", " tv", "pill"];

	/// <summary>
	/// Judges the route of an output device.
	/// </summary>
	/// <param name="formFactor">what kind of device it is, where the platform says</param>
	/// <param name="name">the device's name, read for words that name headphones or speakers</param>
	/// <param name="bluetooth">whether the device is connected over Bluetooth</param>
	public static Route Classify(int? formFactor, string name, bool bluetooth)
	{
		var lower = name.ToLowerInvariant();
		var headphones = HeadphoneWords.Any(lower.Contains);
		var speakers = SpeakerWords.Any(lower.Contains);
		// The form factor outranks the name, and a Bluetooth device named neither way is taken for
		// headphones.
		if (formFactor is 3 or 5 or 6) return Route.Headphones;
		if (formFactor == 1) return headphones ? Route.Headphones : Route.Speakers;
		if (bluetooth) return speakers ? Route.Speakers : Route.Headphones;
		if (headphones) return Route.Headphones;
		if (speakers) return Route.Speakers;
		return Route.Unknown;
	}

	private sealed class Span
	{
		public int FromMs;
		public Route Route;
		public bool EchoHeard;
	}
}
