using System.Linq;
namespace Ixletec.Core;
/// <summary>
/// A speech recognition model. Unrelated to the large language models
/// used for polishing, so it is deliberately not called "Model".
/// </summary>
public sealed record SpeechModel
{
    /// <summary>Identifier of the model: its file name.</summary>
    public string Id => FileName;
    /// <summary>
    /// Also serves as Id, so two entries with the same file name are the same model.
    /// </summary>
    public required string FileName { get; init; }          // ggml-small.bin
    public required string DisplayName { get; init; }       // small
    public long ApproximateBytes { get; init; }
    /// <summary>
    /// Integer division in decimal megabytes rounds down, so 78_000_000 bytes shows as 78 and
    /// anything under 1_000_000 bytes shows as 0.
    /// </summary>
    public int ApproximateSizeMB => (int)(ApproximateBytes / 1_000_000);
    public bool IsMultilingual { get; init; }
    public Uri DownloadUrl { get; init; }
    public string Note { get; init; } = "";

    /// <summary>What this model is good at.</summary>
    public string[] Strengths { get; init; } = Array.Empty<string>();

    /// <summary>Where it falls down.</summary>
    public string[] Weaknesses { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Wall time to transcribe eight seconds of speech, in seconds, on an Apple M4.
    /// Null means nobody has measured it.
    /// </summary>
    public double? SecondsPerEightSeconds { get; init; }

    /// <summary>The page to open for more about the model.</summary>
    public Uri InfoUrl { get; init; }

    /// <summary>
    /// True for both pasted links and files found on disk.
    /// </summary>
    public bool IsCustom { get; init; }                     // user added via a link

    // What this model can do with `-verbatim`. `Native` is the whole reason
    // CrisperWhisper is in this list; the other built-in models are `None`.
    public VerbatimSupport Verbatim { get; init; }
}
/// <summary>
/// Open catalog: any Whisper model can come in through a pasted link
/// or by being found on disk.
///
/// The built-in list is a convenience, not a boundary.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// The repository file listing, where a user can find links to paste into Custom.
    /// </summary>
    public static readonly Uri BrowseUrl = new("https://huggingface.co/ggerganov/whisper.cpp/tree/main");

    // The page shown for the stock Whisper models.
    private static readonly Uri Card = new("https://huggingface.co/ggerganov/whisper.cpp");

    /// <summary>
    /// Order here is the order the picker shows, and Available keeps it.
    /// </summary>
    public static readonly SpeechModel[] BuiltIn =
    {
        new SpeechModel
        {
            // The size figures in these entries are approximate download sizes; files found on
            // disk use their actual length instead.
            FileName = "ggml-tiny.bin", DisplayName = "Whisper tiny",
            ApproximateBytes = 78_000_000, IsMultilingual = true,
            DownloadUrl = HuggingFace("ggml-tiny.bin"),
            Note = "Fastest, least accurate.",
            Strengths =
            [
                "Near-instant, even on an older PC",
                "Smallest download",
                "Barely touches memory",
            ],
            Weaknesses =
            [
                "Frequent word errors, especially on names and numbers",
                "Struggles with accents and background noise",
                "German output often needs correcting",
            ],
            InfoUrl = Card,
        },
        new SpeechModel
        {
            FileName = "ggml-base.en.bin", DisplayName = "Whisper base (English only)",
            ApproximateBytes = 148_000_000, IsMultilingual = false,
            DownloadUrl = HuggingFace("ggml-base.en.bin"),
            Note = "Fastest usable option for English.",
            Strengths =
            [
                "Quickest model that is accurate enough for daily English use",
                "About 0.18s for 8s of speech on an M4",
                "Small download",
            ],
            Weaknesses =
            [
                "Cannot transcribe German, or any language but English",
                "Cannot detect which language was spoken",
                "Automatic language mode falls back to another model",
            ],
            SecondsPerEightSeconds = 0.18,
            InfoUrl = Card,
        },
        new SpeechModel
        {
            FileName = "ggml-small.bin", DisplayName = "Whisper small",
            ApproximateBytes = 488_000_000, IsMultilingual = true,
            DownloadUrl = HuggingFace("ggml-small.bin"),
            Note = "The default: a reasonable balance.",
            Strengths =
            [
                "Handles German and English, and detects which",
                "About 0.87s for 8s of speech on an M4",
                "Good enough for dictation you read back immediately",
            ],
            Weaknesses =
            [
                "Misrecognises some German words — measured turning \"Budget\" into \"Büdreh\"",
                "Weaker on proper nouns and technical terms",
                "Half a gigabyte",
            ],
            SecondsPerEightSeconds = 0.87,
            InfoUrl = Card,
        },
        new SpeechModel
        {
            FileName = "ggml-medium.bin", DisplayName = "Whisper medium",
            ApproximateBytes = 1_530_000_000, IsMultilingual = true,
            DownloadUrl = HuggingFace("ggml-medium.bin"),
            Note = "Between small and large.",
            Strengths =
            [
                "Clearly better than small on German",
                "Handles accents and noise better",
            ],
            Weaknesses =
            [
                "Roughly three times slower than small",
                "1.5 GB download",
                "Superseded by large-v3-turbo, which is faster and better",
            ],
            InfoUrl = Card,
        },
        new SpeechModel
        {
            FileName = "ggml-large-v3-turbo.bin", DisplayName = "Whisper large v3 turbo",
            ApproximateBytes = 1_624_000_000, IsMultilingual = true,
            DownloadUrl = HuggingFace("ggml-large-v3-turbo.bin"),
            Note = "Most accurate; the one to use for meetings.",
            Strengths =
            [
                "Best accuracy here, and gets German right where small does not",
                "Handles names, numbers and technical terms far better",
                "Faster than medium despite being larger",
            ],
            Weaknesses =
            [
                "About 2.7s for 8s of speech — noticeable in dictation",
                "1.6 GB download and the most memory",
                "Overkill for short dictations you check anyway",
            ],
            SecondsPerEightSeconds = 2.7,
            InfoUrl = Card,
        },
        new SpeechModel
        {
            Note = "The only model here that writes down what you actually said.",
            FileName = "ggml-crisperwhisper2.0-large-q8_0.bin", DisplayName = "CrisperWhisper 2.0 large (verbatim)",
            ApproximateBytes = 1_656_192_398, IsMultilingual = true,
            DownloadUrl = new("https://huggingface.co/shrisha/CrisperWhisper2.0_large-ggml/resolve/main/ggml-crisperwhisper2.0-large-q8_0.bin"),
            Strengths =
            [
                "Keeps \"ähm\", false starts and repetitions instead of tidying them away",
                "The only model here where the verbatim switch does anything",
                "More accurate than stock large-v3 on German and English",
            ],
            Weaknesses =
            [
                "Licensed CC-BY-NC-4.0 — personal use only, not commercial",
                "A community conversion, not published by its authors",
                "Writes fillers down but spells them oddly — measured \"ähm\" coming back as \"im\"",
                "1.7 GB, and about half again as slow as large-v3-turbo",
            ],
            InfoUrl = new("https://huggingface.co/nyralabs/CrisperWhisper2.0_large"),
            Verbatim = VerbatimSupport.Native,
        },
    };

    /// <summary>
    /// The /resolve/ path serves the file itself; /blob/ would serve an HTML viewer page.
    /// </summary>
    private static Uri HuggingFace(string file) =>
        new($"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{file}");

    /// <summary>
    /// A built-in model answers from its catalog entry; any other file is
    /// judged by its name.
    /// </summary>
    public static VerbatimSupport VerbatimSupportFor(string fileName)
    {
        // The match is an exact, case-sensitive file name comparison, so a built-in file renamed
        // only in case is judged by its name instead.
        var known = BuiltIn.FirstOrDefault(m => m.FileName == fileName);
        if (known is not null) return known.Verbatim;

        // An unknown file gets the switch only if its name says CrisperWhisper.
        return fileName.Contains("crisper", StringComparison.OrdinalIgnoreCase)
            ? VerbatimSupport.Native
            : VerbatimSupport.None;
    }

    /// <summary>
    /// Both replacements apply anywhere in the name, not just at the start or end:
    /// "ggml-base.en.bin" becomes "base.en".
    /// </summary>
    private static string ShortName(string name)
        => name.Replace("ggml-", "").Replace(".bin", "");

    // A link someone pasted, typically copied from huggingface.co.
    //
    // The entry is named after the file without the "ggml-" prefix and the
    // ".bin" extension, so the picker shows "medium" rather than the whole
    // filename. The file name itself is kept as it is.
    public static SpeechModel? Custom(string rawUrl)
    {
        var raw = rawUrl.Trim();
        // Anything that is not absolute, or whose scheme does not start with "http", is rejected;
        // an https link passes because its scheme begins with "http".
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url) || !url.Scheme.StartsWith("http"))
            return null;

        // A page URL also works: .../blob/main/ggml-medium.bin → .../resolve/main/...
        if (url.Host.Contains("huggingface.co") && url.AbsolutePath.Contains("/blob/"))
        {
            // The rewrite is done on the trimmed text rather than on the parsed URL, so every
            // "/blob/" in the address is replaced, not only the path segment.
            if (!Uri.TryCreate(raw.Replace("/blob/", "/resolve/"), UriKind.Absolute, out url))
                return null;
        }

        // Taken from the path, so a query string or fragment on the pasted link does not end up in
        // the file name.
        var file = Path.GetFileName(url.AbsolutePath);
        // The extension check is case-sensitive: a link ending in ".BIN" is rejected, and the
        // result is null rather than an entry.
        if (!file.EndsWith(".bin")) return null;

        // ApproximateBytes stays 0 for a link, so the size shows as 0 MB until the file is found
        // on disk.
        return new SpeechModel
        {
            FileName = file,
            DisplayName = ShortName(file),
            IsMultilingual = !file.Contains(".en."),
            DownloadUrl = url,
            Note = "Added by you.",
            IsCustom = true,
            Verbatim = VerbatimSupportFor(file),
        };
    }

    /// <summary>
    /// Everything on disk that should be offered, so a model the user has already downloaded
    /// shows up without them needing this code updated first.
    /// </summary>
    public static List<SpeechModel> Available(string directory)
    {
        // Built-in file names are excluded from the disk scan so a downloaded built-in model
        // appears once, with its catalog details, rather than twice.
        var known = BuiltIn.Select(m => m.FileName).ToHashSet();

        // A missing directory yields just the built-in list, never an exception.
        var onDisk = !Directory.Exists(directory)
            ? Enumerable.Empty<SpeechModel>()
            : Directory.GetFiles(directory, "*.bin")
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(n => !known.Contains(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => new SpeechModel
                {
                    FileName = n,
                    DisplayName = ShortName(n),
                    ApproximateBytes = new FileInfo(Path.Combine(directory, n)).Length,
                    IsMultilingual = !n.Contains(".en."),
                    Note = "Found on disk.",
                    IsCustom = true,
                    Verbatim = VerbatimSupportFor(n),
                });

        // Built-ins always come first, in catalog order, followed by files found on disk in
        // ordinal name order, so the list is stable between runs.
        return BuiltIn.Concat(onDisk).ToList();
    }
}
/// <summary>
/// A local language model run through llama.cpp for polishing text. Built-in entries are downloaded
/// from Repo and FileName; pasted ones from ExplicitUrl.
/// </summary>
public sealed record LocalLLM
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Repo { get; init; } = "";
    public required string FileName { get; init; }
    public long SizeBytes { get; init; }
    public string Note { get; init; } = "";

    public static readonly LocalLLM[] Catalog =
    {
        new LocalLLM
        {
            Id = "qwen2.5-7b-instruct-q4", Name = "Qwen2.5 7B Instruct (Q4_K_M)",
            Repo = "bartowski/Qwen2.5-7B-Instruct-GGUF",
            FileName = "Qwen2.5-7B-Instruct-Q4_K_M.gguf", SizeBytes = 4_683_073_344,
            Note = "Scored 8/8 on the format suite — the same result as a hosted 70B model, four times slower.",
            SecondsPerDictation = 2.2,
            MemoryGB = 6,
            Strengths =
            [
                "Matches a hosted 70B on the format suite",
                "Nothing leaves this PC",
                "No token, no bill, works offline",
            ],
            Weaknesses =
            [
                "Four times slower than the hosted model",
                "Needs about 6 GB of memory while it runs",
                "Keeps a server process alive on port 8080",
            ],
        },
        new LocalLLM
        {
            Id = "qwen2.5-3b-instruct-q4", Name = "Qwen2.5 3B Instruct (Q4_K_M)",
            Repo = "bartowski/Qwen2.5-3B-Instruct-GGUF",
            FileName = "Qwen2.5-3B-Instruct-Q4_K_M.gguf", SizeBytes = 1_929_903_616,
            Note = "Not measured on the format suite. Try it if the 7B is too slow on this PC.",
            MemoryGB = 3,
            Strengths =
            [
                "Half the memory of the 7B",
                "Noticeably faster on an older PC",
                "Nothing leaves this PC",
            ],
            Weaknesses =
            [
                "Not measured on the format suite",
                "A smaller model formats less reliably",
                "Keeps a server process alive on port 8080",
            ],
        },
    };

    // Hugging Face serves the raw file at this fixed path, so the address is
    // built from the repository and the file name. A pasted link is used as it
    // stands, and one that is not a valid address gives no URL at all.
    public Uri? DownloadUrl
    {
        get
        {
            // Only built-in entries reach here, since FromLink always sets ExplicitUrl.
            if (ExplicitUrl is null)
                // ?download=true asks for the raw bytes instead of the
                // repository viewer.
                return new Uri($"https://huggingface.co/{Repo}/resolve/main/{FileName}?download=true");
            // Returns null rather than throwing when the stored text is not an absolute address.
            return Uri.TryCreate(ExplicitUrl, UriKind.Absolute, out var u) ? u : null;
        }
    }
    /// <summary>
    /// A link pasted from the Hugging Face browser. Without this the only
    /// local models offered are whatever this code was built knowing about.
    /// </summary>
    public static LocalLLM? FromLink(string raw)
    {
        var text = raw.Trim();
        // Empty input and non-http schemes give null, so the caller can tell a rejected paste from
        // a model.
        if (text.Length == 0 || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || !uri.Scheme.StartsWith("http")) return null;

        // Someone copies this from the blob page, which is an HTML viewer for a
        // file, and downloads a web page instead of the model.
        if (text.Contains("huggingface.co") && text.Contains("/blob/"))
        {
            // The rewritten text is what gets stored as ExplicitUrl, so the download uses the
            // /resolve/ address.
            text = text.Replace("/blob/", "/resolve/");
            if (Uri.TryCreate(text, UriKind.Absolute, out var resolved))
                uri = resolved;
        }

        // https://huggingface.co/<author>/<repo>/resolve/main/<file>.gguf
        var file = Path.GetFileName(uri.AbsolutePath);

        // The same paste may also be a Whisper link, so only gguf files are
        // taken as language models.
        if (!file.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) return null;

        // Repo holds only the host here, not an author/repo path; the download never rebuilds from
        // it because ExplicitUrl is set. Size, speed and memory stay unknown.
        return new LocalLLM
        {
            Id = "custom-" + file,
            Name = file.Replace(".gguf", ""),
            Repo = uri.Host,
            FileName = file,
            Note = "Added by link. llama.cpp serves any GGUF build.",
            ExplicitUrl = text,
        };
    }

    // Kept separate so a pasted link is downloaded from where it points
    // rather than rebuilt from repo + file.
    public string? ExplicitUrl { get; init; }

    public string[] Strengths { get; init; } = Array.Empty<string>();
    public string[] Weaknesses { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null means the speed has not been measured, as for the 3B entry.
    /// </summary>
    public double? SecondsPerDictation { get; init; }
    public double? MemoryGB { get; init; }
}
public enum HotkeyTrigger { RightControl, RightAlt, CtrlWin, ScrollLock }
public enum AttributionSource
{
    /// <summary>Mic channel</summary>
    LocalMicrophone,

    /// <summary>OCR name pinned to a speaker</summary>
    ScreenOCR,

    /// <summary>Voice separation choice</summary>
    VoiceSeparation,

    /// <summary>The only remote participant</summary>
    SoleRemoteParticipant,

    /// <summary>
    /// No source could attribute the speech to anyone.
    /// </summary>
    Unknown,

    /// <summary>A person confirmed or corrected it.</summary>
    Manual,
}
public enum AudioTrack { Microphone, SystemAudio }

public static class LiveIds
{
    /// <summary>
    /// Placeholder speaker id used before a live segment has been assigned to a speaker.
    /// </summary>
    public const string PendingSpeakerId = "PENDING";
}
public enum JobKind { Transcription }
public enum JobStatus { Pending, Running, Completed, Failed, Retry }
