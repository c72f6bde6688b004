using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// The links a generated note puts in its own body — a meeting titled in an action item,
/// and the place inside one that a time of it points to.
/// <para>
/// The model names meetings and quotes moments on its own. Each kind is resolved against
/// the context the model was given rather than trusting a URL it produced, and only what
/// matches exactly is linked. A link the model wrote itself is still accepted, but one
/// already in the note is not disturbed: linking twice would nest links in a link's text.
/// </para>
/// <para>
/// The titles a note holds are those of the meetings it was <em>drawn from</em>, supplied
/// by the caller. A title shared by two meetings, such as <c>Standup</c>, cannot say which
/// one it means, so it is not linked.
/// </para>
/// </summary>
public static class MeetingNoteLinks
{
	/// <summary>
	/// These three values are shared by the link builders and the parsers below, so a change here
	/// changes both the links that are written and the links that are accepted.
	/// </summary>
	private const string Scheme = "ixletec";
	private const string Host = "note";
	private const string TimeHost = "time";

	/// <summary>
	/// A moment in a meeting, as the <c>[12:04]</c> the models put in front of what was being
	/// discussed when they said it. The lookahead is what keeps a link that is already there
	/// from being linked again — a note that has been through this once already has one in it.
	/// </summary>
	private static readonly Regex TimeReference = new(@"\[((?:\d{1,2}:)?\d{1,2}:\d{2})\](?!\()");

	/// <summary>The URL that opens a note.</summary>
	public static Uri Url(string id) =>
		new($"{Scheme}://{Host}?id={Uri.EscapeDataString(id)}");

	/// <summary>
	/// A link to a moment of a meeting, as its position in seconds.
	/// </summary>
	public static Uri TimeUrl(double seconds) =>
		new($"{Scheme}://{TimeHost}?t={(int)Math.Round(seconds)}");

	/// <summary>
	/// The position a <see cref="TimeUrl"/> stands for, in seconds; <c>null</c> for anything
	/// else.
	/// </summary>
	public static double? Seconds(Uri url)
	{
		if (!url.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)
			|| !url.Host.Equals(TimeHost, StringComparison.OrdinalIgnoreCase))
			return null;
		// Only the first "t" parameter is used. NumberStyles.None rejects a sign, spaces and
		// decimals, so "t=-5" or "t=1.5" returns null.
		var parameter = url.Query.TrimStart('?').Split('&')
			.Select(p => p.Split('=', 2))
			.FirstOrDefault(p => p[0] == "t");
		return parameter is { Length: 2 }
				&& int.TryParse(parameter[1], System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out var seconds)
			? seconds
			: null;
	}

	/// <summary>
	/// A note with every <c>[12:04]</c> in it made a link to that moment of the note's own
	/// meeting. The model writes those itself when it says what a meeting covered, and without
	/// them a paraphrase is the furthest a question can go — this is what turns "discussed the
	/// three modules" into a place to find them.
	/// </summary>
	public static string LinkingTimes(string markdown) =>
		TimeReference.Replace(markdown,
			m =>
			{
				var spoken = m.Groups[1].Value;
				// Each part is multiplied by 60 before the next is added. For example, "1:02:33"
				// gives (1·60+2)·60+33 = 3,753 s, and "12:04" gives 724 s. The regex allows at
				// most two digits per part, so int.Parse cannot fail here.
				var seconds = spoken.Split(':')
					.Aggregate(0, (total, part) => total * 60 + int.Parse(part, System.Globalization.CultureInfo.InvariantCulture));
				return $"[{spoken}]({TimeUrl(seconds).OriginalString})";
			});

	/// <summary>
	/// The meeting a link points at, if the URL is one a note can carry and the identifier is
	/// one of the <paramref name="known"/> ones; <c>null</c> for anything else. The scheme is
	/// refused unless it is ours: otherwise the model could put any URL it liked in a note,
	/// and have Ixletec open it.
	/// </summary>
	/// <remarks>
	/// Both the current scheme and the one notes carried before the rename are accepted, so
	/// the notes already on disk keep the links they were written with.
	/// </remarks>
	public static string? Id(Uri url, IReadOnlySet<string> known)
	{
		if (!url.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase) &&
			!url.Scheme.Equals("phrase", StringComparison.OrdinalIgnoreCase))
			return null;
		if (!url.Host.Equals(Host, StringComparison.OrdinalIgnoreCase))
			return null;
		// Only the first "id" parameter counts. A parameter with no "=" fails the pattern below
		// and gives null.
		var parameter = url.Query.TrimStart('?').Split('&')
			.Select(p => p.Split('=', 2))
			.FirstOrDefault(p => p[0] == "id");
		if (parameter is not [_, { } raw])
			return null;
		var id = Uri.UnescapeDataString(raw);
		// A well-formed link is still refused unless its id is one of the meetings the caller
		// supplied.
		return known.Contains(id) ? id : null;
	}

	/// <summary>
	/// Every title a note mentions, as the linked occurrence, kept in order and apart from
	/// one another. <paramref name="existingLinks"/> keeps text the model already linked
	/// from being linked again.
	/// </summary>
	public static List<(int Start, int Length, string Title)> Annotate(
		string text,
		IReadOnlyDictionary<string, string> titles,
		List<(int Start, int Length)>? existingLinks = null)
	{
		var found = new List<(int Start, int Length, string Title)>();

		// How many meetings carry each title. A title shared between meetings could not
		// say which one it meant, so it gets no link at all.
		var owners = titles.GroupBy(t => t.Value.ToLowerInvariant())
			.ToDictionary(g => g.Key, g => g.Count());

		// The two ranges overlap when each one starts before the other ends. Ranges that only
		// touch, such as 0–5 and 5–9, do not overlap.
		bool Taken(int start, int length) =>
			found.Any(f => start < f.Start + f.Length && f.Start < start + length)
			|| (existingLinks?.Any(e => start < e.Start + e.Length && e.Start < start + length) ?? false);

		// Longest first, so a shorter title does not cut a longer one short: a note that
		// mentions "Weekly sync: design" means that meeting, not "Weekly sync".
		foreach (var (id, title) in titles.OrderByDescending(t => t.Value.Length))
		{
			// An empty title is skipped, since IndexOf would find it at every position.
			if (title.Length == 0 || owners[title.ToLowerInvariant()] != 1)
				continue;

			var index = 0;
			while (index < text.Length)
			{
				var start = text.IndexOf(title, index, StringComparison.OrdinalIgnoreCase);
				if (start < 0)
					break;
				// The search moves past the whole match even when the match is rejected, so a
				// rejected match is never tried again at a shifted position.
				index = start + title.Length;

				// A letter or digit either side means this is the inside of another word.
				var before = start > 0 ? text[start - 1] : ' ';
				// The start and end of the text count as spaces, so a title at either edge can
				// still be linked.
				var after = start + title.Length < text.Length ? text[start + title.Length] : ' ';
				if (char.IsLetterOrDigit(before) || char.IsLetterOrDigit(after) || Taken(start, title.Length))
					continue;

				found.Add((start, title.Length, id));
			}
		}
		// Matches are found title by title, longest first, so they have to be sorted back into the
		// order they appear in the text before they are returned.
		return found.OrderBy(f => f.Start).ToList();
	}
}
