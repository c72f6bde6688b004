using System.Text;
using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// Whether a window's title is a meeting window, and for which
/// platform. Meeting clients carry the call's code or number in the
/// window title, so the title alone is the signature.
/// </summary>
public static class MeetWindowFinder
{
    /// <summary>
    /// Unambiguous web-meeting signatures - a code URL, a provider
    /// name or a provider domain. Checked *before* the code and
    /// number patterns, so a page that puts a meeting number in its
    /// title can't be mis-filed as Zoom.
    /// </summary>
    private static readonly (string Token, MeetingPlatform Platform)[] WebPatterns =
    [
        ("meet.google.com",     MeetingPlatform.GoogleMeet),
        ("google meet",         MeetingPlatform.GoogleMeet),
        ("zoom.us",             MeetingPlatform.Zoom),
        ("zoom meeting",        MeetingPlatform.Zoom),
        ("microsoft teams",     MeetingPlatform.Teams),
        ("teams.microsoft.com", MeetingPlatform.Teams),
        ("teams.live.com",      MeetingPlatform.Teams),
        ("webex",               MeetingPlatform.Webex),
        ("whereby.com",         MeetingPlatform.Other),
        ("meet.jit.si",         MeetingPlatform.Other),
        ("jitsi",               MeetingPlatform.Other),
        ("gather.town",         MeetingPlatform.Other),
        ("around.co",           MeetingPlatform.Other),
        ("huddle",              MeetingPlatform.Slack)
    ];

    /// <summary>
    /// The dash family that can appear in a title.
    /// Meet titles a tab `Meet - pff-mvwx-qkd - Google Chrome`;
    /// en dash, em dash, figure dash and the rest are the same
    /// character as far as finding it goes.
    /// </summary>
    private static readonly HashSet<char> Dashes =
    [
        '-', '‐', '‑', '‒', '–', '—', '―', '−'
    ];

    /// <summary>3 letters, 4 letters, 3 letters - `meet.google.com` codes and nothing else.</summary>
    private static readonly Regex MeetCode = new(@"\b[a-z]{3}-[a-z]{4}-[a-z]{3}\b");

    /// <summary>A bare 9-11 digit run - a Zoom meeting number.</summary>
    private static readonly Regex ZoomNumber = new(@"\b[0-9]{9,11}\b");

    /// <summary>Space runs, to collapse when comparing titles.</summary>
    private static readonly Regex Spaces = new(@" +");

    /// <summary>
    /// Normalise a window title for comparison: lowercase, every
    /// dash-family character folded to ASCII hyphen (non-breaking
    /// space and the rest of the whitespace family folded to plain
    /// space), runs of spaces collapsed and the ends trimmed. Window
    /// titles arrive with any of these in them, so comparisons must
    /// not be fooled by the marks.
    /// </summary>
    public static string Normalise(string title)
    {
        var sb = new StringBuilder(title.Length);
        foreach (var c in title)
        {
            // Whitespace is tested before dashes, so every whitespace character becomes a plain
            // space. Each remaining dash-family character becomes an ASCII hyphen, and other
            // characters pass through unchanged.
            sb.Append(char.IsWhiteSpace(c) ? ' ' : Dashes.Contains(c) ? '-' : c);
        }
        // Lowercasing comes before collapsing, and the collapse only matches plain spaces. That is
        // enough because every whitespace character was already folded to one. An empty or
        // all-space title comes out as the empty string.
        return Spaces.Replace(sb.ToString().ToLowerInvariant(), " ").Trim();
    }

    /// <summary>
    /// The platform a meeting window is hosting, or null when the
    /// title reads as anything else. This is deliberately strict:
    /// 'Zoom' alone isn't a meeting, a title with a meeting code or
    /// meeting number is.
    /// </summary>
    public static MeetingPlatform? Classify(string title)
    {
        // Lowercase + fold dashes to ASCII hyphen
        // + collapse whitespace + trim.
        var t = Normalise(title);
        // An empty or whitespace-only title is never a meeting.
        if (t.Length == 0) return null;

        // Web signatures first - a browser window titled with a
        // meeting code isn't mis-filed as a native Zoom call.
        foreach (var (token, platform) in WebPatterns)
        {
            // The first token found wins, so list order decides ties. A title holding both
            // "zoom.us" and "microsoft teams" is filed as Zoom. Tokens are lowercase because the
            // title was lowercased.
            if (t.Contains(token)) return platform;
        }

        // Google Meet's own code shape: unmistakable.
        if (MeetCode.IsMatch(t)) return MeetingPlatform.GoogleMeet;

        // Zoom native: with 'meeting' in the title a long digit
        // run is the meeting number. Bare shell titles
        // ('Zoom Workplace') carry no number and don't match - a
        // mention of the word Meeting alone ('Unlimited Meetings
        // Account Plan', an admin page) doesn't qualify either.
        if (t.Contains("meeting") && ZoomNumber.IsMatch(t))
        {
            // Both conditions must hold. "meeting 123456789" is Zoom, but "123456789" alone and
            // "meeting 12345678" (eight digits) are not.
            return MeetingPlatform.Zoom;
        }

        // Meet's bare titles: just 'meet', 'meet - <...>' or
        // '<...> - meet'. A bare word only - 'meet soon' and the
        // like don't qualify.
        if (t == "meet" || t.StartsWith("meet -") || t.EndsWith("- meet"))
        {
            // The hyphen in these checks only works because Normalise folded every dash to ASCII
            // and collapsed the spaces around it.
            return MeetingPlatform.GoogleMeet;
        }

        // Anything unmatched is not a meeting. Callers treat null as "no signal", not as "unknown
        // platform".
        return null;
    }

    /// <summary>
    /// Whether a window title is a sharing indicator rather than a
    /// call window - such a title may name a platform, so it would
    /// look like a signature to a title-keyed scan.
    /// 'Discord - ... freigegeben', 'is sharing your screen.'
    /// </summary>
    public static bool IsSharingNotice(string title)
    {
        // This check does not normalise, so only exact lowercase matches count. A non-breaking
        // space inside "is sharing" would not be seen as a notice.
        var t = title.ToLowerInvariant();
        return new[]
        {
            "freigegeben", "hat ein fenster geteilt", "inhalte zum teilen",
            "is sharing", "sharing your screen", "shared a window",
            "choose what to share", "stopp freigabe"
        }.Any(t.Contains);
    }
}
