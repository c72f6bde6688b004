using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixletec.Core;

/// The meeting so far, kept continuously as a structured record of items
/// that each cite the turns they came from, updated with every batch of new
/// turns.
public sealed class MeetingStateExtractor
{
    private readonly IMeetingTextModel _model;

    public MeetingStateExtractor(IMeetingTextModel model) => _model = model;

    /// <summary>
    /// Returns the previous record unchanged when there are no new turns, or when the reply yields
    /// no valid item. A failed or empty reply therefore never wipes the record.
    /// </summary>
    public async Task<List<MeetingStateItem>> UpdateAsync(
        List<MeetingStateItem> previous,
        List<TurnRecord> newTurns,
        Func<string, string> speakerName,
        TranscriptionLanguage language,
        DateTimeOffset? heldOn = null,
        CancellationToken ct = default)
    {
        if (newTurns.Count == 0) return previous;

        var raw = await _model.CompleteAsync(
            Instructions(language, heldOn), Input(previous, newTurns, speakerName),
            ct).ConfigureAwait(false);
        // Sources may cite either new turns or turns that earlier items already cited. Any other
        // id is unknown and gets dropped.
        return Parse(raw, newTurns.Select(t => t.Id).Concat(previous.SelectMany(p => p.SourceTurnIds)).ToHashSet())
               is { Count: > 0 } items ? items : previous;
    }

    /// <summary>With heldOn, the prompt also carries a clause giving the meeting's date.</summary>
    public static string Instructions(TranscriptionLanguage language, DateTimeOffset? heldOn = null)
    {
        // The dating clause is always written in English, whatever the meeting language. The
        // language choice comes afterwards as a separate sentence.
        var date = heldOn is { } d ? SummaryPrompt.DatingClause(d, TranscriptionLanguage.English) : "";

        var instructions = """
            You maintain a structured record of a meeting that is still going on.

            You are given the record so far and the newest part of the transcript.
            Return the complete updated record, not only the changes.

            Rules:
            - Revise what you already wrote when the new transcript contradicts or
              refines it. Keep what still holds, unchanged.
            - Record only what was actually said. Never infer a decision that was
              discussed but not settled, and never invent an owner for a task.
              If nobody took it, leave the assignee out.
            - An open question is one the participants raised and did not answer,
              or a point they explicitly deferred — never something that is merely
              unclear to you as a reader. A transcript missing context is not a
              question the meeting had.
            - Every item must cite the turn ids it came from.
            - Keep each item to one sentence.

            Answer with JSON only, in this shape:
            {"items": [{"kind": "summary|decision|openQuestion|topic",
                        "text": "...", "sources": ["turn-id"]},
                       {"kind": "actionItem", "text": "...", "assignee": "Name",
                        "sources": ["turn-id"]}]}
            Only an action item has an assignee, and only when a person was named;
            otherwise leave the field out rather than writing "none".
            """ + date;
        return language switch
        {
            TranscriptionLanguage.English => instructions + "\n\nWrite the item text in English.",
            TranscriptionLanguage.German => instructions + "\n\nWrite the item text in German.",
            _ => instructions + "\n\nWrite the item text in the language the meeting is being held in.",
        };
    }

    // The kind's name with only its first letter lower-cased, as the prompt
    // spells it ("actionItem").
    private static string KindRaw(MeetingStateItem.ItemKind k)
        => k.ToString() is [var first, .. var rest] ? char.ToLowerInvariant(first) + rest : "";

    internal static string Input(
        List<MeetingStateItem> previous, List<TurnRecord> newTurns, Func<string, string> speakerName)
    {
        var sb = new StringBuilder();
        if (previous.Count == 0)
        {
            sb.Append("RECORD SO FAR: (empty, the meeting has just started)\n\n");
        }
        else
        {
            sb.Append("RECORD SO FAR:\n");
            foreach (var p in previous)
                sb.Append($"- {KindRaw(p.Kind)}{(p.Owner is { } o ? $" [{o}]" : "")}: {p.Text} (sources: {string.Join(", ", p.SourceTurnIds)})\n");
            sb.Append('\n');
        }
        sb.Append("NEW TRANSCRIPT:\n");
        foreach (var t in newTurns)
            sb.Append($"[{t.Id}] {speakerName(t.SpeakerId)}: {t.DisplayText}\n");
        return sb.ToString();
    }

    /// Items stay only when they cite turns that exist: an item with no
    /// grounding is precisely the kind of inference the prompt forbids, and a
    /// model that invents an id has proven it is not reading the transcript.
    public static List<MeetingStateItem> Parse(string raw, HashSet<string> knownTurnIds)
    {
        var json = ExtractJson(raw);
        if (json is null) return [];

        JsonNode? tree;
        try { tree = JsonNode.Parse(json); }
        catch (JsonException) { return []; }

        if (tree?["items"] is not JsonArray items) return [];

        var kindNames = Enum.GetNames<MeetingStateItem.ItemKind>();

        var result = new List<MeetingStateItem>();
        foreach (var node in items.OfType<JsonObject>())
        {
            var kindRaw = node["kind"] is JsonValue kv && kv.TryGetValue<string>(out var kr) ? kr : null;
            // Only the exact lower-first spelling of an enum name is accepted. For example,
            // "ActionItem" or "actionitem" is rejected even though TryParse ignores case.
            if (kindRaw is null || !kindNames.Any(n => char.ToLowerInvariant(n[0]) + n[1..] == kindRaw)
                || !Enum.TryParse<MeetingStateItem.ItemKind>(kindRaw, ignoreCase: true, out var kind))
                continue;

            // A missing text, a text that is not a string, or a whitespace-only text is all
            // treated as empty, and the item is skipped.
            var text = node["text"] is JsonValue tv && tv.TryGetValue<string>(out var s) ? s.Trim() : "";
            if (text.Length == 0) continue;

            // Non-string entries and unknown ids are filtered out. An item left with no sources is
            // dropped.
            var sources = (node["sources"] as JsonArray ?? new JsonArray())
                .Select(s => s is JsonValue v && v.TryGetValue<string>(out var id) ? id : null)
                .OfType<string>()
                .Where(id => knownTurnIds.Contains(id))
                .ToList();
            if (sources.Count == 0) continue;

            // Only an action item keeps an assignee, and only in the form
            // MeetingStateItem.Named gives it.
            var assignee = kind == MeetingStateItem.ItemKind.ActionItem
                ? MeetingStateItem.Named(node["assignee"] is JsonValue av && av.TryGetValue<string>(out var a) ? a : null)
                : null;
            // Any other kind always gets a null assignee, even if the model sent one.
            result.Add(new MeetingStateItem { Kind = kind, Text = text, Assignee = assignee, SourceTurnIds = sources });
        }
        return result;
    }

    /// The JSON object inside a reply that may be wrapped in a code fence or
    /// prefaced with a sentence, which small local models do despite the
    /// instruction not to.
    internal static string? ExtractJson(string raw)
    {
        var trimmed = raw.Trim();
        var open = trimmed.IndexOf('{');
        var close = trimmed.LastIndexOf('}');
        // The slice runs from the first '{' to the last '}'. It returns null when no such pair
        // exists. Any text between two objects stays in and then fails JSON parsing.
        return open < 0 || close <= open ? null : trimmed[open..(close + 1)];
    }
}
