using System.Runtime.ExceptionServices;

namespace Ixletec.Core;

/// <summary>
/// A capacity gate, not a chunk count: if five chunks are queued for a machine we know can
/// run two at once, running five at once either starves the machine or the engine refuses
/// before any work starts.
/// </summary>
public static class Parallelism
{
    public static async Task<List<TResult>> MapAsync<TItem, TResult>(
        IReadOnlyList<TItem> items,
        int width,
        Func<TItem, CancellationToken, Task<TResult>> work,
        CancellationToken ct = default)
    {
        var results = new TResult[items.Count];
        using var gate = new SemaphoreSlim(Math.Max(1, width));
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = items.Select(async (item, index) =>
        {
            // Waiting on the failure token means queued items give up as soon as any sibling fails
            // or the caller cancels.
            await gate.WaitAsync(failed.Token).ConfigureAwait(false);
            try
            {
                // Each item writes only its own index, so results keep input order without
                // locking.
                results[index] = await work(item, failed.Token).ConfigureAwait(false);
            }
            catch
            {
                // One failed chunk stops unstarted chunks. Already-running calls finish or honor cancellation;
                // the engine's step timeout and the caller's deadline bound the tail.
                failed.Cancel();
                throw;
            }
            finally
            {
                // Runs even when work throws, so a failed item never holds a slot that others are
                // waiting for.
                gate.Release();
            }
        }).ToList();

        // With no items, WhenAll completes at once and an empty list is returned.
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Faulted chunks can carry multiple exceptions. Surface the first real fault rather than a later
            // OperationCanceledException from a task that was cancelled only after its sibling failed.
            var original = tasks
                .Where(t => t.IsFaulted)
                .SelectMany(t => t.Exception!.InnerExceptions)
                .FirstOrDefault(e => e is not OperationCanceledException);
            // When every fault is a cancellation, the original aggregate cancellation is rethrown
            // as is.
            if (original is not null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the failing chunk's own stack
                // trace.
                ExceptionDispatchInfo.Capture(original).Throw();
            }
            throw;
        }

        return [.. results];
    }

    /// <summary>
    /// Timeouts, dropped connections, and transient transport failures are worth another attempt; a corrupt
    /// file or a malformed request is not. Trying again cannot make the second kind of failure succeed,
    /// only slower.
    /// </summary>
    public static bool IsWorthRetrying(Exception error)
    {
        switch (error)
        {
            case TimeoutException:
            // A null status code means no response arrived at all; an HTTP error status is a real
            // answer and is not retried.
            case System.Net.Http.HttpRequestException { StatusCode: null }:
            case System.Net.Sockets.SocketException:
            case IOException:
            // Only a cancellation caused by a timeout counts; a user's cancellation is never
            // retried.
            case TaskCanceledException { InnerException: TimeoutException }:
                return true;
            default:
                // Recurse one level into the cause; unknown causes stay non-retryable.
                var cause = error.InnerException;
                // The reference check stops an exception that names itself as its cause from
                // recursing forever.
                return cause is not null && !ReferenceEquals(cause, error) && IsWorthRetrying(cause);
        }
    }
}
