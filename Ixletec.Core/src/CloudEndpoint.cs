namespace Ixletec.Core;

/// <summary>The two message shapes that matter. Everything else is a preset.</summary>
public enum CloudApiFormat
{
    /// <summary>POST to /chat/completions with a Bearer token. OpenAI, Groq, OpenRouter, Ollama…</summary>
    OpenAICompatible,

    /// <summary>POST to /v1/messages with an x-api-key header and a version header.</summary>
    Anthropic,
}

/// <summary>Stored as text so the settings file survives additions to the enum.</summary>
public static class CloudApiFormats
{
    /// <summary>
    /// Anything that is not Anthropic is written as "openAICompatible", so a new enum member would
    /// be stored under that same text until it gets its own branch here.
    /// </summary>
    public static string Raw(this CloudApiFormat f) => f == CloudApiFormat.Anthropic ? "anthropic" : "openAICompatible";

    /// <summary>
    /// Any unknown, misspelt or empty value reads back as OpenAICompatible, so an older or damaged
    /// settings file still loads and never throws.
    /// </summary>
    public static CloudApiFormat FromRaw(string raw) =>
        raw == "anthropic" ? CloudApiFormat.Anthropic : CloudApiFormat.OpenAICompatible;

    public static string DisplayName(this CloudApiFormat f) => f == CloudApiFormat.Anthropic
        ? "Anthropic Messages"
        : "OpenAI-compatible";

    public static string Detail(this CloudApiFormat f) => f == CloudApiFormat.Anthropic
        ? "Anthropic's own format: the token goes in an x-api-key header with an API version."
        : "POSTs to your endpoint with the token as a Bearer header. Works with most providers and with local servers.";
}

/// <summary>
/// A one-click starting point. Nothing here is a special case in the request code:
/// a preset only fills in the URL, a default model, the format and where to get a token.
/// </summary>
public sealed record EndpointPreset(
    string Id,
    string Name,
    string Url,
    string Model,
    CloudApiFormat Format,
    string Note,
    Uri? TokenUrl = null,
    string? NotesModel = null)
{
    /// <summary>
    /// Shared with SavedEndpoint's default PresetId and FromPreset's check, so changing it also
    /// changes which saved entries count as custom.
    /// </summary>
    public const string CustomId = "custom";

    public static readonly EndpointPreset Custom = new(
        CustomId, "Custom endpoint", "", "", CloudApiFormat.OpenAICompatible,
        "Any endpoint speaking one of the two formats — a self-hosted server, a provider not listed here, or a local Ollama or llama.cpp.");

    /// <summary>
    /// Custom is listed last and is also the fallback that Preset returns.
    /// </summary>
    public static readonly EndpointPreset[] All =
    [
        new("openai", "OpenAI", "https://api.openai.com/v1/chat/completions", "gpt-5",
            CloudApiFormat.OpenAICompatible,
            "Needs an API key, billed per use.", new Uri("https://platform.openai.com/api-keys")),

        new("anthropic", "Anthropic", "https://api.anthropic.com/v1/messages", "claude-sonnet-5",
            CloudApiFormat.Anthropic,
            "Needs an API key, billed per use.", new Uri("https://console.anthropic.com/settings/keys")),

        new("stackit", "STACKIT AI Model Serving",
            "https://api.openai-compat.model-serving.eu01.onstackit.cloud/v1/chat/completions",
            "cortecs/Llama-3.3-70B-Instruct-FP8-Dynamic",
            CloudApiFormat.OpenAICompatible,
            "Open-weight models hosted in the EU. Needs an auth token from the STACKIT portal. The region in the URL can be changed.",
            new Uri("https://docs.stackit.cloud/products/data-and-ai/ai-model-serving/how-tos/manage-auth-tokens/"),
            NotesModel: "openai/gpt-oss-120b"),

        new("openrouter", "OpenRouter", "https://openrouter.ai/api/v1/chat/completions",
            "anthropic/claude-sonnet-4.5",
            CloudApiFormat.OpenAICompatible,
            "One key for many providers.", new Uri("https://openrouter.ai/keys")),

        new("ollama", "Ollama (local)", "http://localhost:11434/v1/chat/completions", "llama3.1",
            CloudApiFormat.OpenAICompatible,
            "A model running on this PC. No token needed, and nothing leaves the machine."),

        new("llamacpp", "llama.cpp (local)", "http://localhost:8080/v1/chat/completions", "local",
            CloudApiFormat.OpenAICompatible,
            "A model running on this PC via `llama-server`. No token, nothing leaves the machine. Start it with: llama-server -hf <repo> --port 8080"),

        Custom,
    ];

    /// <summary>
    /// A model for meeting notes chosen by host rather than by name. Most providers' structured
    /// output is too unreliable to carry summaries whose shape matters, so a provider can name a
    /// model that is good at it while the dictation default stays on the cheaper one.
    /// </summary>
    public static string? NotesModelForUrl(string url)
    {
        var host = CloudEndpoint.HostOf(url);
        // Hosts are compared, not full URLs, so a changed path or region prefix on the same host
        // still finds the preset. The first preset carrying a NotesModel wins, and a URL with no
        // host gives null.
        return All.FirstOrDefault(p => p.NotesModel is not null && CloudEndpoint.HostOf(p.Url) == host)?.NotesModel;
    }

    /// <summary>
    /// An unknown or stale id falls back to Custom instead of failing, so a saved PresetId that no
    /// longer exists still resolves.
    /// </summary>
    public static EndpointPreset Preset(string id) => All.FirstOrDefault(p => p.Id == id) ?? Custom;

    /// <summary>
    /// Speech-to-text endpoints are configured on their own: they speak a different request
    /// shape and want a different default model, so they cannot simply share the chat list.
    /// </summary>
    public static readonly EndpointPreset[] SpeechAll =
    [
        new("openai-audio", "OpenAI", "https://api.openai.com/v1/audio/transcriptions", "whisper-1",
            CloudApiFormat.OpenAICompatible,
            "Billed per minute of audio. Your recording is uploaded.", new Uri("https://platform.openai.com/api-keys")),

        new("groq-audio", "Groq", "https://api.groq.com/openai/v1/audio/transcriptions", "whisper-large-v3-turbo",
            CloudApiFormat.OpenAICompatible,
            "Large-v3-turbo, hosted. Fast, and your recording is uploaded.", new Uri("https://console.groq.com/keys")),

        new("whispercpp-server", "Whisper server you run", "http://localhost:8081/v1/audio/transcriptions", "whisper-1",
            CloudApiFormat.OpenAICompatible,
            "whisper.cpp's own server, or any OpenAI-compatible one — on this PC or on a machine you control. Start it with: whisper-server --port 8081"),

        new("custom", "Custom endpoint", "", "", CloudApiFormat.OpenAICompatible,
            "Any endpoint accepting a multipart POST with the audio as `file` and answering with JSON holding `text`."),
    ];

    public static EndpointPreset SpeechPreset(string id) =>
        SpeechAll.FirstOrDefault(p => p.Id == id) ?? SpeechAll[^1];
}

/// <summary>An endpoint the person saved, possibly among several.</summary>
public sealed record SavedEndpoint
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>
    /// Kept as the raw string so the JSON holds text rather than an enum number; Format reads it
    /// back through FromRaw.
    /// </summary>
    public string FormatRaw { get; init; } = CloudApiFormats.Raw(CloudApiFormat.OpenAICompatible);
    public string PresetId { get; init; } = EndpointPreset.CustomId;

    [System.Text.Json.Serialization.JsonIgnore]
    public CloudApiFormat Format => CloudApiFormats.FromRaw(FormatRaw);

    [System.Text.Json.Serialization.JsonIgnore]
    public CloudEndpoint Endpoint => new(Format, Url, Model);

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => Name.Trim().Length > 0 ? Name.Trim()
        : Model.Trim().Length > 0 ? Model
        : CloudEndpoint.HostOf(Url) ?? "New endpoint";

    public static SavedEndpoint FromPreset(EndpointPreset preset) => new()
    {
        Name = preset.Id == EndpointPreset.CustomId ? "" : preset.Name,
        Url = preset.Url,
        Model = preset.Model,
        FormatRaw = preset.Format.Raw(),
        PresetId = preset.Id,
    };
}

/// <summary>
/// Everything needed to reach one cloud endpoint. All three AI jobs, and the speech-to-text
/// one, share a single endpoint configuration rather than each carrying their own copy.
/// </summary>
public sealed record CloudEndpoint(CloudApiFormat Format, string Url, string Model)
{
    /// <summary>
    /// The host the request would leave the machine for. Reported in the prompt so that a
    /// token cannot be sent somewhere the person has not seen.
    /// </summary>
    public static string? HostOf(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : null;

    /// <summary>
    /// Account under which the token is kept, separate from dictation's, so that pointing
    /// this at a different host stores a different credential rather than overwriting one.
    /// </summary>
    public string CredentialAccount => "cloud-token-" + (HostOf(Url) ?? "endpoint");

    /// <summary>Whether every setting needed to make a request is present.</summary>
    public bool IsConfigured => Url.Trim().Length > 0 && Model.Trim().Length > 0;

    /// <summary>
    /// Whether the request goes off this machine. A loopback address does not: that is how
    /// Ollama, LM Studio and llama.cpp are reached, and their tokens are not sensitive.
    /// </summary>
    public bool SendsDataOffMachine
    {
        get
        {
            var host = HostOf(Url);
            return host is null || host is not ("localhost" or "127.0.0.1" or "::1" or "[::1]");
        }
    }

    /// <summary>Why the settings cannot be used, or null when they can.</summary>
    public string? Problem
    {
        get
        {
            var url = Url.Trim();
            if (url.Length == 0) return "Enter the endpoint URL.";
            // Rejects schemes such as file or ftp even when they parse, because requests are only
            // made over http or https.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.Host.Length == 0)
                return "That is not a valid http or https URL.";
            if (Model.Trim().Length == 0) return "Enter the model name the endpoint expects.";
            return null;
        }
    }
}
