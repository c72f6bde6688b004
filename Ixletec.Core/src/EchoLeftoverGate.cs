namespace Ixletec.Core;

/// <summary>
/// Says whether a quiet microphone stretch is leftover call audio rather
/// than the user falling silent.
///
/// The level test compares the microphone against what the user has been
/// speaking at while the far end was quiet. A second, level-free test asks
/// whether the microphone's loudness contour traces the far end's,
/// time-aligned: on a call the microphone carries only leftovers of the far
/// end, and the user's own speech does not follow the partner's words.
/// </summary>
public struct EchoLeftoverGate
{
	/// <summary>
	/// A far end this quiet is playing nothing, however the correlation
	/// comes out.
	/// </summary>
	public const float FarEndActiveRMS = 3 / 1000f;

	/// <summary>
	/// Belt-and-braces for the correlation gate, not the main defence:
	/// 25 % of the user's own speaking level, a share rather than a figure
	/// because that level is itself learned.
	/// </summary>
	public const float Ratio = 0.25f;

	/// <summary>Speaking levels looked back over: enough to contain a pause or two of the user's own.</summary>
	private const int Remembered = 12;

	/// <summary>
	/// Null until the first IsLeftover call; a default struct has no list. Being a struct, a copy
	/// learns separately from the original.
	/// </summary>
	private List<float>? _levels;

	/// <summary>
	/// Correlation from which the microphone is taken to trace the far end.
	/// </summary>
	public const double FollowingCorrelation = 0.5;

	/// <summary>
	/// Frames a comparison needs at the least, left over after the largest lag.
	/// </summary>
	internal const int MinimumFrames = 50;

	/// <summary>
	/// Samples per contour frame.
	/// </summary>
	internal const int FrameLength = 320;

	/// <summary>How far behind the far end the microphone may lag, in frames.</summary>
	internal const int MaximumLagFrames = 15;

	/// <summary>
	/// Below this a contour is a flat noise line with no shape for Pearson
	/// to find.
	/// </summary>
	internal const double MinimumVariance = 2.5 / 1000;

	/// <summary>What the user has been speaking at, or nothing yet heard.</summary>
	public float? UserLevel =>
		_levels is { Count: >= 2 } ? _levels.OrderBy(x => x).ToList()[_levels.Count / 2] : null;

	/// <summary>
	/// <b>learn</b> is true when the caller may take the microphone's level,
	/// heard while the far end is quiet, as the user's own speaking level.
	/// </summary>
	public bool IsLeftover(float microphone, float farEnd, bool learn = true)
	{
		_levels ??= new List<float>();
		// While the far end is quiet the microphone can only be the user, so its level is learned
		// and nothing is called leftover.
		if (farEnd <= FarEndActiveRMS)
		{
			if (learn && microphone > FarEndActiveRMS)
			{
				_levels.Add(microphone);
				// Drops the oldest level, keeping the window at Remembered entries.
				if (_levels.Count > Remembered) _levels.RemoveAt(0);
			}
			return false;
		}
		// With no learned level nothing is ever called leftover.
		return UserLevel is { } v && microphone < v * Ratio;
	}

	/// <summary>
	/// Whether the microphone traces what the far end is playing over this
	/// stretch: closely enough, behind it, over enough frames and loud
	/// enough to say.
	/// </summary>
	public static bool FollowsFarEnd(float[] microphone, float[] farEnd) =>
		Correlation(microphone, farEnd) is >= FollowingCorrelation;

	/// <summary>
	/// How strongly the microphone traces the far end over the lag between
	/// them; the lag is whatever the cable, the Bluetooth or the loudspeaker
	/// makes it, so the best lag is taken rather than a known one.
	/// </summary>
	public static double? Correlation(float[] microphone, float[] farEnd)
	{
		var micro = Contour(microphone);
		var far = Contour(farEnd);
		var shared = Math.Min(micro.Count, far.Count);
		// Needs 65 frames, 20,800 samples at FrameLength 320, so every lag still leaves
		// MinimumFrames to compare.
		if (shared < MinimumFrames + MaximumLagFrames) return null;
		// A far end that is not playing has nothing of its own to trace.
		var rms = farEnd.Length == 0 ? 0 : MathF.Sqrt(farEnd.Sum(x => x * x) / farEnd.Length);
		if (rms <= FarEndActiveRMS) return null;
		var best = -1.0;
		for (var lag = 0; lag <= MaximumLagFrames; lag++)
			best = Math.Max(best, Pearson(micro.GetRange(lag, shared - lag), far.GetRange(0, shared - lag)));
		// Stays -1 only if every lag correlates at -1; flat contours give 0.
		return best;
	}

	/// <summary>Log step first, so the contour is loud where the speaking is and the silence between doesn't flatten it.</summary>
	internal static List<double> Contour(float[] samples)
	{
		var contour = new List<double>();
		for (var start = 0; start + FrameLength <= samples.Length; start += FrameLength)
		{
			var sum = 0f;
			for (var i = start; i < start + FrameLength; i++)
				sum += samples[i] * samples[i];
			// The 1e-5 floor keeps digital silence from taking log of zero, leaving it at -5.
			contour.Add(Math.Log10(Math.Sqrt(sum / FrameLength) + 1e-5));
		}
		return contour;
	}

	internal static double Pearson(List<double> a, List<double> b)
	{
		var n = (double)a.Count;
		// One frame or none has no spread to correlate.
		if (n <= 1) return 0;
		var meanA = a.Average();
		var meanB = b.Average();
		var top = 0.0;
		var varA = 0.0;
		var varB = 0.0;
		for (var i = 0; i < a.Count; i++)
		{
			top += (a[i] - meanA) * (b[i] - meanB);
			varA += (a[i] - meanA) * (a[i] - meanA);
			varB += (b[i] - meanB) * (b[i] - meanB);
		}
		// Variance is per frame on the log scale; a flat contour yields 0 rather than a spurious
		// ratio.
		return varA / n <= MinimumVariance || varB / n <= MinimumVariance ? 0 : top / Math.Sqrt(varA * varB);
	}
}
