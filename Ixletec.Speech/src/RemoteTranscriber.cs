using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixletec.Audio;
using Ixletec.Core;

namespace Ixletec.Speech;

/// <summary>
/// Sends finished audio to a speech-to-text service the user chose (BYO cloud).
/// The "local only by default" promise is kept by the gate: this only runs when
/// that backend is selected and a token is on file, so nothing leaves the
/// machine unasked. Anything OpenAI-compatible — a hosted API or a
/// self-hosted faster-whisper — gives back a transcript.
/// </summary>
public sealed class RemoteTranscriber
{
    private readonly CloudEndpoint _endpoint;
    private readonly string _token;
    private readonly HttpClient _http;

    public RemoteTranscriber(CloudEndpoint endpoint, string token, TimeSpan? timeout = null)
    {
        _endpoint = endpoint;
        _token = token;
        // One transcription's audio up and answer down. A stalled connection
        // frees the single slot instead of queueing everything behind it.
        _http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Transcribes 16 kHz mono float samples. An empty answer is a normal
    /// result — the endpoint found nothing to hear.
    /// </summary>
    public async Task<TranscriptionResult> TranscribeAsync(
        float[] samples, TranscriptionLanguage language, CancellationToken ct = default)
    {
        // An unparsable URL is reported with the same message as an unreadable answer, before any
        // audio is encoded or any request is built.
        if (!Uri.TryCreate(_endpoint.Url, UriKind.Absolute, out var url)) {
            throw new IOException(
                "The transcription endpoint answered in a format this app does not understand.");
        }

        // Refuse before any audio leaves: an off-machine endpoint without a
        // token is blocked here, so audio can never ride an unintended request.
        if (_token.Length == 0 && _endpoint.SendsDataOffMachine) {
            throw new IOException("This transcription endpoint needs a token. Save one in Models.");
        }

        // A fresh boundary per request keeps every multipart body independent of the last one.
        using var form = new MultipartFormDataContent($"ixletec-{Guid.NewGuid()}");
        // The audio is sent as a 16 kHz WAV, so samples at any other rate would be read at the
        // wrong speed by the endpoint.
        var file = new ByteArrayContent(WavFile.Encode(samples, 16000));
        file.Headers.ContentType = new("audio/wav");
        form.Add(file, "file", "audio.wav");
        form.Add(new StringContent(_endpoint.Model), "model");
        // The language field is omitted when there is no Whisper code, which leaves detection to
        // the endpoint.
        if (TranscriptionLanguages.WhisperCode(language) is { } code) {
            form.Add(new StringContent(code), "language");
        }
        form.Add(new StringContent("verbose_json"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        // With no token, no Authorization header is sent, so only endpoints that stay on the
        // machine reach this point tokenless.
        if (_token.Length > 0) {
            request.Headers.Authorization = new("Bearer", _token);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status is checked so that the error message can carry the
        // endpoint's own explanation.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            // The detail is capped at 200 characters; a 5,000-character HTML error page becomes
            // its first 200 characters.
            var detail = body.Trim();
            throw new IOException(
                $"Transcription endpoint returned {(int)response.StatusCode}" +
                (detail.Length == 0 ? "" : $": {detail[..Math.Min(200, detail.Length)]}"));
        }
        return Parse(body, language);
    }

    /// <summary>
    /// Reads verbose_json — or, for text-only backends, falls all the way back
    /// to one plain segment so a basic OpenAI-compatible service still works.
    /// </summary>
    public static TranscriptionResult Parse(string data, TranscriptionLanguage fallbackLanguage)
    {
        JsonObject? json;
        try {
            // Any parse failure, and any valid JSON that is not an object (an array, a bare
            // string), ends in the same format error below.
            json = JsonNode.Parse(data) as JsonObject;
        }
        catch (Exception) {
            json = null;
        }
        if (json is null) {
            throw new IOException(
                "The transcription endpoint answered in a format this app does not understand.");
        }

        // Whisper calls the detected language "english"/"german"; the rest of
        // the pipeline — most importantly the translation target — speaks ISO
        // codes. Normalise at the boundary so nothing downstream can think a
        // German recording was detected as something else.
        var language = json["language"] is JsonValue lv && lv.TryGetValue<string>(out var l)
            ? NormalisedLanguage(l)
            : TranscriptionLanguages.WhisperCode(fallbackLanguage);

        // Segments are preferred because they carry timings; an array of only blank or non-object
        // entries falls through to the flat text.
        if (json["segments"] is JsonArray segs && segs.Count > 0) {
            var timed = segs.OfType<JsonObject>()
                .Select(s =>
                {
                    // A missing or non-string text counts as empty, and that segment is dropped
                    // rather than failing the whole answer.
                    var text = (s["text"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : "").Trim();
                    if (text.Length == 0) {
                        return null;
                    }
                    // Missing or non-numeric start and end become 0, so an untimed segment still
                    // survives.
                    return new TranscriptSegment(
                        Num(s, "start"), Num(s, "end"), text, AudioTrack.Microphone, 0f);
                })
                .OfType<TranscriptSegment>()
                .ToList();
            if (timed.Count > 0) {
                return new TranscriptionResult(timed, language, null);
            }
        }
        // Without usable segments, a string "text" field is the minimum accepted answer; lacking
        // even that is a format error.
        if (json["text"] is not JsonValue textNode || !textNode.TryGetValue<string>(out var flat)) {
            throw new IOException(
                "The transcription endpoint answered in a format this app does not understand.");
        }
        flat = flat.Trim();
        // Blank text gives an empty segment list, which is a normal "nothing heard" result and not
        // an error.
        return new TranscriptionResult(
            flat.Length == 0
                ? new List<TranscriptSegment>()
                : new List<TranscriptSegment> { new(0, 0, flat, AudioTrack.Microphone, 0f) },
            language, null);
    }

    /// <summary>
    /// Whisper names the language "english"/"german"; the rest of the app
    /// speaks ISO codes.
    /// </summary>
    public static string NormalisedLanguage(string raw)
    {
        var r = raw.ToLowerInvariant();
        // The German and English checks come first, so "deutsch" becomes "de" and "english"
        // becomes "en" before the two-letter cut would turn them into "de" and "en" by accident or
        // "ge" for "german".
        return r.StartsWith("de") || r == "german" || r == "deutsch" ? "de"
            : r.StartsWith("en") || r == "english" ? "en"
            // A full language name maps to its ISO code; any other ISO code keeps just the root ("nl-NL" → "nl").
            : LanguageNameToIso(r) ?? r[..Math.Min(2, r.Length)];
    }

    private static string? LanguageNameToIso(string name) =>
        CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .FirstOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.TwoLetterISOLanguageName;

    /// <summary>
    /// Missing or non-numeric values read as 0 seconds.
    /// </summary>
    private static double Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
}
