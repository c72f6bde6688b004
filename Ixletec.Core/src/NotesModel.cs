namespace Ixletec.Core;

/// <summary>
/// Runs a note action against the configured model, falling back to the Text model when the
/// dedicated one fails. Each attempt is bounded on its own: the first one's limit is exhausted
/// by being slow, so sharing a single budget would leave nothing for the fallback.
/// </summary>
public static class NotesModel
{
    /// <summary>
    /// Each attempt gets its own budget of the given seconds, so a slow first attempt still leaves
    /// the fallback its full time. The body is handed the client, the input limit in characters,
    /// and the attempt's token.
    /// </summary>
    public static async Task<T> RunAsync<T>(AppSettings settings, string label,
        Func<CloudClient, int, CancellationToken, Task<T>> body,
        double seconds = 150, CancellationToken ct = default)
    {
        var notes = settings.NotesEndpoint;
        var fallback = settings.TextEndpoint;

        Task<T> Go(CloudEndpoint endpoint)
        {
            // The client's own timeout is shorter than the default attempt deadline, so a hung
            // request fails inside the attempt rather than running into it.
            var client = new CloudClient(endpoint, CredentialStore.Token(endpoint), TimeSpan.FromSeconds(120));
            // A local endpoint answers to what it was loaded with, regardless of what is asked of it.
            var limit = endpoint.SendsDataOffMachine ? 24000 : 6000;
            return Deadline.WithTimeout(seconds, label, token => body(client, limit, token), ct);
        }

        try
        {
            return await Go(notes).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException
            && fallback.Model != notes.Model)
        {
            // Down, mid-restart, busy for too long, or refusing the request.
            Log.File($"{label.ToLowerInvariant()} with {notes.Model} failed ({error.Message}); trying {fallback.Model}");
            return await Go(fallback).ConfigureAwait(false);
        }
    }
}
