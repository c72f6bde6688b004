namespace Ixletec.Core;

/// <summary>
/// Polish through a cloud endpoint. The answer is cleaned with
/// <see cref="ModelChrome.Strip"/> and loses a closing name that was not dictated.
/// </summary>
public sealed class EndpointPolisher : IPolisher
{
    private readonly CloudClient _client;

    public EndpointPolisher(CloudEndpoint endpoint, string? token, TimeSpan? timeout = null)
    {
        // With no timeout given, a request waits at most 20 seconds.
        _client = new CloudClient(endpoint, token, timeout ?? TimeSpan.FromSeconds(20));
    }

    public string Name => "Endpoint";
    public int ExpectedLatencyMs => 1500;

    public async Task<string> PolishAsync(string text, PolishContext context, CancellationToken ct = default)
    {
        var trimmed = text.Trim();
        // A blank dictation never reaches the endpoint.
        if (trimmed.Length == 0) return "";
        // An answer that is empty after cleanup falls back to the dictation itself.
        var answer = ModelChrome.DropUndictatedClosingName(
            ModelChrome.Strip(await _client.CompleteAsync(PolishPrompt.Build(trimmed, context), ct).ConfigureAwait(false)),
            trimmed);
        // The fallback is the trimmed dictation, not the untrimmed input.
        return answer.Length == 0 ? trimmed : answer;
    }
}

/// <summary>
/// <see cref="IPolisher"/> that returns its input untouched. The right answer when
/// the user has chosen no backend, and the right failure mode when every backend is
/// down: you get plain Whisper text.
/// </summary>
public sealed class PassthroughPolisher : IPolisher
{
    public string Name => "Whisper only";
    public int ExpectedLatencyMs => 0;
    public Task<string> PolishAsync(string text, PolishContext context, CancellationToken ct = default)
        => Task.FromResult(text);
}

/// <summary>
/// Runs <paramref name="primary"/>; on any error other than the caller's own
/// cancellation, logs it and runs <paramref name="secondary"/> instead.
/// </summary>
public sealed class FallbackPolisher : IPolisher
{
    private readonly IPolisher _primary;
    private readonly IPolisher _secondary;

    public FallbackPolisher(IPolisher primary, IPolisher secondary)
    {
        _primary = primary;
        _secondary = secondary;
    }

    public string Name => _primary.Name + " → " + _secondary.Name;
    /// <summary>
    /// Reports the primary's latency, since the secondary runs only after a failure.
    /// </summary>
    public int ExpectedLatencyMs => _primary.ExpectedLatencyMs;

    public async Task<string> PolishAsync(string text, PolishContext context, CancellationToken ct = default)
    {
        try
        {
            return await _primary.PolishAsync(text, context, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.File($"{_primary.Name} failed ({e.Message}); trying {_secondary.Name}");
            return await _secondary.PolishAsync(text, context, ct).ConfigureAwait(false);
        }
    }
}
