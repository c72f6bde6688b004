namespace Ixletec.Core;

/// <summary>
/// One shared timeout race every long-running local step goes through. This binding does not provide
/// cooperative cancellation for arbitrary native/ML work, so on timeout we cancel the linked token and
/// stop waiting for the operation. The caller then fails closed (no recording, clear recovery copy)
/// instead of hanging on whatever the engine is doing.
/// </summary>
public static class Deadline
{
    public static async Task<T> WithTimeout<T>(
        double seconds,
        string label,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken ct = default)
    {
        // Linking to the caller's token lets the operation see both the caller's cancellation and
        // the timeout through one token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var work = Task.Run(() => operation(cts.Token), cts.Token);
        // The delay uses the caller's token, not the linked one, so cancelling on timeout cannot
        // end the race early; negative seconds clamp to an immediate timeout.
        var delay = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)), ct);

        var winner = await Task.WhenAny(work, delay).ConfigureAwait(false);
        if (winner == work)
        {
            return await work.ConfigureAwait(false);
        }

        cts.Cancel();
        ct.ThrowIfCancellationRequested(); // the caller's own cancellation wins over the timeout
        // Observes any later fault of the abandoned work so it does not surface as an unobserved
        // task exception.
        _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        throw new TimedOutException(seconds, label);
    }
}
