namespace Ixletec.Core;

/// <summary>A decision, action item or open question extracted for a meeting.</summary>
public sealed record MeetingStateItem
{
    public enum ItemKind { Summary, Decision, ActionItem, OpenQuestion, Topic }

    /// <summary>
    /// Each item gets a fresh upper-case GUID, so two items with the same text stay distinct.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public ItemKind Kind { get; init; }
    public string Text { get; init; } = "";
    /// The metadata model's own field. Read it through Owner, which knows what
    /// counts as an actual name.
    public string? Assignee { get; init; }

    /// <summary>
    /// The action item's owner, or null when the model had none.
    ///
    /// Only action items have owners. Assignee-absence words come back as null
    /// rather than as a name.
    /// </summary>
    public string? Owner => Kind == ItemKind.ActionItem ? Named(Assignee) : null;

    /// <summary>
    /// Ids of the TurnRecords this item was drawn from, matching TurnRecord.Id.
    /// </summary>
    public List<string> SourceTurnIds { get; init; } = [];

    /// <summary>
    /// An assignee string reduced to a name, or null when there isn't one.
    ///
    /// Models write the literal text "None" (or a similar word) when nobody owns
    /// a task. Compared case-insensitively: models capitalize the word as often
    /// as not.
    /// </summary>
    public static string? Named(string? assignee)
    {
        // Trimming punctuation and brackets first lets "(None)." or "\"n/a\"" match the list; a
        // null assignee stays null.
        var name = assignee?.Trim().Trim(" \t\r\n.,;:!?()[]{}\"'".ToCharArray());
        // Whitespace-only or punctuation-only input trims to empty and also reads as no owner.
        return string.IsNullOrEmpty(name) || EmptyNames.Contains(name) ? null : name;
    }

    /// Spellings a model writes for "nobody". Not an exhaustive list of failure
    /// modes — an unknown one shows as before and can be added here.
    private static readonly HashSet<string> EmptyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "none", "null", "nil", "n/a", "na", "nobody", "no one", "noone",
            "unknown", "unassigned", "tbd", "tba", "...", "…", "-", "—",
            // German, because the model writes the notes in the transcript's
            // language.
            "keiner", "keine", "niemand", "unbekannt", "offen",
            "nicht zugewiesen", "k.a",
        };
}
