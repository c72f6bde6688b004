using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixletec.Core;

/// <summary>
/// Asks an OpenAI-compatible endpoint which models it currently serves.
///
/// This replaces keeping a list of model names inside the app, which goes stale the moment a
/// provider ships a new generation: asking the provider itself is always current, and needs
/// nothing from the person but the token that is already there.
/// </summary>
public static class ModelDirectory
{
    /// <summary>The URL that lists models, derived from the chat URL the person entered.</summary>
    public static Uri? ListUrl(CloudEndpoint endpoint)
    {
        if (!Uri.TryCreate(endpoint.Url.Trim(), UriKind.Absolute, out var chat) || chat.Host.Length == 0)
            return null;

        // Trims the end first so that "/v1/chat/completions/" still matches. Only the first
        // matching suffix is removed, and "/chat/completions" is checked before "/completions" so
        // a chat URL loses both parts. For example, "/v1/chat/completions" becomes "/v1/models"
        // and "/v1/messages" becomes "/v1/models".
        var path = chat.AbsolutePath.TrimEnd('/');
        foreach (var suffix in new[] { "/chat/completions", "/completions", "/messages" })
            if (path.EndsWith(suffix)) { path = path[..^suffix.Length]; break; }

        path = path.TrimEnd('/');

        // The query belonged to the chat address, not the listing one.
        return new UriBuilder(chat)
        {
            Path = path + "/models",
            Query = "",
        }.Uri;
    }

    /// <summary>
    /// Identifiers from a <c>GET /models</c> response, with anything that is not a text model
    /// removed: a list of every model a provider hosts is mostly embedding and image models.
    /// </summary>
    public static List<string> Parse(string data)
    {
        try
        {
            var entries = JsonNode.Parse(data)?["data"] as JsonArray;
            if (entries is null) return [];

            // Ids that are missing or not strings are dropped. Duplicates differing only in case
            // collapse to whichever comes first, and the list is sorted without regard to case.
            return entries
                .Select(e => e?["id"]?.GetValue<string?>())
                .OfType<string>()
                .Where(IsTextModel)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            // Malformed JSON, or an "id" that is not a string, gives an empty list instead of an
            // error, so a bad reply looks the same as an endpoint offering nothing.
            return [];
        }
    }

    public static bool IsTextModel(string id)
    {
        // This is a substring test, so any id containing one of these words is excluded; "image"
        // also removes a chat model whose name happens to contain it.
        var lower = id.ToLowerInvariant();
        return !new[]
        {
            "embed", "e5-", "bge-", "rerank", "whisper", "tts", "transcribe",
            "moderation", "dall-e", "image", "guard", "audio", "realtime",
        }.Any(lower.Contains);
    }

    /// <summary>
    /// What the app may choose automatically, in order of preference. Only used when the
    /// person has not picked a model themselves.
    ///
    /// They differ by job deliberately. Cleanup goes to the latency-optimised generation:
    /// it is short and runs after every utterance. Meeting notes go to the reasoning flagship,
    /// which is what produces summaries worth keeping.
    /// </summary>
    public static readonly string[] DictationPreference =
    [
        "llama-3.3-70b", "gpt-oss-20b", "gpt-5-mini", "gpt-4.1-mini",
        "claude-haiku", "gemma-3-27b", "qwen3.6-27b", "mistral-small", "llama3.1", "llama-3.1",
    ];

    public static readonly string[] NotesPreference =
    [
        "gpt-oss-120b", "claude-sonnet", "gpt-5", "qwen3-vl-235b", "gemini-2.5-pro",
        "gemma-4-31b", "llama-3.3-70b",
    ];

    /// <summary>
    /// The shortest-named model matching the first preference the endpoint actually serves,
    /// or null when none of the preferences is served.
    /// </summary>
    public static string? Pick(IEnumerable<string> preferences, IReadOnlyCollection<string> available)
    {
        foreach (var preference in preferences)
        {
            // Matching is by substring, so "gpt-5" also matches "gpt-5-mini". Taking the shortest
            // name prefers "gpt-5" when both are served; on equal lengths MinBy keeps the earliest
            // one.
            var match = available
                .Where(a => a.Contains(preference, StringComparison.OrdinalIgnoreCase))
                .MinBy(a => a.Length);
            if (match is not null) return match;
        }

        return null;
    }

    /// <summary>What dictation uses, given what the endpoint offers and what has been picked.</summary>
    public static string? DictationModel(IReadOnlyCollection<string> available, string? preset)
    {
        // The picked model must appear exactly, with the same case, in the served list, otherwise
        // it is replaced automatically.
        if (preset is not null && available.Contains(preset)) return preset;
        // When nothing preferred is served, this falls back to the first model listed, and to null
        // when the list is empty.
        return Pick(DictationPreference, available) ?? available.FirstOrDefault();
    }

    /// <summary>What meeting notes use. Falls back to the dictation model rather than guessing another.</summary>
    public static string? NotesModel(IReadOnlyCollection<string> available, string? preset, string? dictation)
    {
        if (preset is not null && available.Contains(preset)) return preset;
        // Returns null only when the dictation model is also null.
        return Pick(NotesPreference, available) ?? dictation;
    }
}
