namespace Ixletec.Core;

/// <summary>
/// Fetches one file over HTTP. The body goes to a ".part" file beside the target first, so an
/// interrupted download never leaves a truncated file under the real name.
/// </summary>
public static class Downloader
{
    /// <summary>Bytes written so far, and the whole size when the server names it.</summary>
    public sealed record Progress(long Received, long? Total)
    {
        public double? Fraction => Total is > 0 ? (double)Received / Total.Value : null;
    }

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task DownloadAsync(Uri url, string path, IProgress<Progress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var part = path + ".part";
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(part);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                progress?.Report(new Progress(received, total));
            }
        }
        File.Move(part, path, overwrite: true);
    }
}
