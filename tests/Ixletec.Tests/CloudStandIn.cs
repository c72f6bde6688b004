using System.Buffers.Binary;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Ixletec.Core;
using Ixletec.Speech;
using Xunit;

namespace Ixletec.Tests;

/// <summary>
/// A cloud endpoint on 127.0.0.1 for the tests: OpenAI-compatible /chat/completions, Anthropic
/// /v1/messages, /audio/transcriptions, /models, and any other GET as a file download. Every
/// answer is worked out from the request: chat replies by <see cref="Chat"/> from the prompt,
/// transcriptions by <see cref="Heard"/> from the uploaded samples. A model whose name starts
/// with "down" answers 503.
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    public sealed record Request(string Path, NameValueCollection Headers, string Prompt, string? Model);

    private readonly HttpListener _listener = new();

    /// <summary>"http://127.0.0.1:port".</summary>
    public string Url { get; }

    public List<Request> Requests { get; } = [];

    /// <summary>The reply to a prompt; by default the text after its last line break.</summary>
    public Func<string, string> Chat { get; set; } = p => p[(p.LastIndexOf('\n') + 1)..];

    /// <summary>What the uploaded samples said.</summary>
    public Func<float[], string> Heard { get; set; } = s => $"{s.Length} samples";

    public List<string> Models { get; set; } = [];

    public CloudStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    try { Answer(context); }
                    catch (Exception) { context.Response.StatusCode = 500; context.Response.Close(); }
                });
            }
        });
    }

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        var (status, reply) = (200, "");
        if (context.Request.HttpMethod == "POST")
        {
            var transcription = path.EndsWith("/audio/transcriptions");
            var form = transcription ? Form(body.ToArray(), context.Request.ContentType!) : [];
            var json = transcription ? null : JsonNode.Parse(body.ToArray())!;
            var prompt = json is null ? "" : (string)json["messages"]![0]!["content"]!;
            var model = json is null ? form.GetValueOrDefault("model") : (string?)json["model"];
            Record(path, context, prompt, model);
            var anthropic = path.EndsWith("/v1/messages");
            if (model?.StartsWith("down") == true) (status, reply) = (503, model + " is down");
            else if (anthropic && context.Request.Headers["x-api-key"] is not { Length: > 0 }) (status, reply) = (401, "no key");
            else if (transcription)
            {
                var heard = new JsonObject { ["text"] = Heard(Samples(form["file"])) };
                if (form.GetValueOrDefault("language") is { } language) heard["language"] = language;
                reply = heard.ToJsonString();
            }
            else reply = anthropic
                ? new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Chat(prompt) }) }.ToJsonString()
                : new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = Chat(prompt) } }) }.ToJsonString();
        }
        else
        {
            Record(path, context, "", null);
            // Anything but the model list is a download: the path repeated, so its size and
            // content follow from what was asked.
            (status, reply) = path.EndsWith("/models")
                ? (200, new JsonObject { ["data"] = new JsonArray([.. Models.Select(m => new JsonObject { ["id"] = m })]) }.ToJsonString())
                : path.Contains("missing") ? (404, "") : (200, string.Concat(Enumerable.Repeat(path, 5000)));
        }
        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private void Record(string path, HttpListenerContext context, string prompt, string? model)
    {
        lock (Requests) Requests.Add(new(path, context.Request.Headers, prompt, model));
    }

    /// <summary>The samples of an uploaded 16-bit WAV.</summary>
    private static float[] Samples(string file)
    {
        var wav = Encoding.Latin1.GetBytes(file);
        var samples = new float[(wav.Length - 44) / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2)) / 32768f;
        return samples;
    }

    /// <summary>The fields of a multipart body, each as Latin-1 text so that bytes survive.</summary>
    private static Dictionary<string, string> Form(byte[] body, string contentType)
    {
        var boundary = "--" + contentType.Split("boundary=")[1].Trim('"');
        var fields = new Dictionary<string, string>();
        foreach (var part in Encoding.Latin1.GetString(body).Split(boundary))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var name = System.Text.RegularExpressions.Regex.Match(part, "name=\"?([^\";\r]+)").Groups[1].Value;
            if (split > 0 && name.Length > 0) fields[name] = part[(split + 4)..^2];
        }
        return fields;
    }

    /// <summary>Settings whose text and speech endpoints are this stand-in, with a token saved for both.</summary>
    public AppSettings Settings(string model = "text-model")
    {
        var settings = Sandbox.Fresh();
        settings.AddEndpoint();
        settings.CloudEndpointUrl = Url + "/v1/chat/completions";
        settings.CloudModel = model;
        var speech = settings.AddSpeechEndpoint(EndpointPreset.SpeechPreset("whispercpp-server"));
        settings.UpdateSpeechEndpoint(speech with { Url = Url + "/v1/audio/transcriptions" });
        CredentialStore.Set(settings.TextEndpoint.CredentialAccount, "secret");
        return settings;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Where the tests keep their files: never the user's own data folder.</summary>
public static class Sandbox
{
    [ModuleInitializer]
    internal static void Start()
    {
        Paths.Root = Directory.CreateTempSubdirectory("ixletec-").FullName;
        // Speaker models are "present", so a meeting never starts fetching them from the internet;
        // unusable, they leave speaker separation to its acoustic fallback.
        Environment.SetEnvironmentVariable("IXLETEC_MODELS_DIR", Directory.CreateTempSubdirectory("ixletec-models-").FullName);
        foreach (var bundle in new[] { SpeechModelFiles.Segmentation, SpeechModelFiles.SpeakerEmbedding, SpeechModelFiles.VoiceModel })
            foreach (var (file, _) in bundle.Files)
            {
                Directory.CreateDirectory(bundle.Directory);
                File.WriteAllText(bundle.PathOf(file), "{}");
            }
    }

    /// <summary>A new, empty data folder as <see cref="Paths.Root"/>, and settings kept in it.</summary>
    public static AppSettings Fresh()
    {
        Paths.Root = Directory.CreateTempSubdirectory("ixletec-").FullName;
        return new AppSettings(Paths.SettingsFile);
    }
}

/// <summary>Tests that move <see cref="Paths.Root"/> or use the stand-in run one at a time.</summary>
[CollectionDefinition("data", DisableParallelization = true)]
public sealed class DataCollection;

/// <summary>Recordings and meetings for the tests.</summary>
public static class Make
{
    /// <summary>Near silence, then voice-like noise, then near silence again; in seconds at 16 kHz.</summary>
    public static float[] Speech(double before, double voice, double after)
    {
        var random = new Random(7);
        int from = (int)(before * 16000), to = from + (int)(voice * 16000);
        return [.. Enumerable.Range(0, to + (int)(after * 16000))
            .Select(i => (float)(random.NextDouble() - 0.5) * (i >= from && i < to ? 0.6f : 0.0004f))];
    }

    /// <summary>A finished meeting of three-second lines, saved to the library.</summary>
    public static MeetingTranscript Meeting(string id, string title, DateTimeOffset startedAt,
        params (string Speaker, double Start, string Text)[] lines)
    {
        var transcript = new MeetingTranscript
        {
            Id = id, Title = title, StartedAt = startedAt, Duration = lines.Max(l => l.Start) + 3,
            Segments = [.. lines.Select(l => new AttributedSegment(l.Start, l.Start + 3, l.Text, l.Speaker, AttributionSource.LocalMicrophone))],
            Participants = [.. lines.Select(l => l.Speaker).Distinct()],
        };
        TranscriptExporter.Write(transcript, Paths.Transcripts);
        return transcript;
    }
}
