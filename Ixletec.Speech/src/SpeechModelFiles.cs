using Ixletec.Core;

namespace Ixletec.Speech;

/// <summary>
/// Where a bundle's files come from and where they are wanted. GitHub release
/// assets and Hugging Face files are plain HTTPS: no adapter, no account.
/// </summary>
public static class SpeechModelFiles
{
    /// <param name="Name">Shown in Settings.</param>
    /// <param name="Folder">Under the models directory.</param>
    /// <param name="Files">Local file name and the URL it is fetched from.</param>
    public sealed record Bundle(
        string Name, string Folder,
        (string File, Uri Url)[] Files, long ApproximateBytes)
    {
        public string Directory => System.IO.Path.Combine(Paths.Models, Folder);
        public string PathOf(string file) => System.IO.Path.Combine(Directory, file);

        /// <summary>
        /// Presence is the only check: a file of any size, even a truncated one, counts as
        /// downloaded.
        /// </summary>
        public bool IsDownloaded => Files.All(f => File.Exists(PathOf(f.File)));

        /// <summary>
        /// A file already on disk is kept, so a cancelled download picks up
        /// with the files that are still missing.
        /// </summary>
        public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default)
        {
            long done = 0;
            foreach (var f in Files) {
                if (File.Exists(PathOf(f.File))) {
                    continue;
                }
                // Each file's progress is reported on top of the bytes that earlier files in this
                // run actually wrote.
                var before = done;
                // Files skipped as already present are not counted, so a resumed download starts
                // its bar near zero. The estimate is clamped so that ApproximateBytes running low
                // cannot push the bar past 100%.
                var sub = new Progress<Downloader.Progress>(p =>
                    progress?.Report(Math.Min(
                        1.0, (double)(before + p.Received) / Math.Max(1L, ApproximateBytes))));
                await Downloader.DownloadAsync(f.Url, PathOf(f.File), sub, ct).ConfigureAwait(false);
                // The real size on disk, not the estimate, advances the running total.
                done += new FileInfo(PathOf(f.File)).Length;
            }
            // The final report reaches 100% even when ApproximateBytes overestimated the total.
            progress?.Report(1);
        }
    }

    private static Uri Hf(string repo, string file) =>
        new($"https://huggingface.co/{repo}/resolve/main/{file}");

    /// <summary>
    /// Pinned to the exact commit of the copy rather than "main": a file added
    /// there later is not picked up, and a republished artifact is not
    /// silently swapped in.
    /// </summary>
    private static Uri FluidAudio(string file) =>
        new("https://huggingface.co/FluidInference/speaker-diarization-coreml/resolve/" +
            "df2625ac79a7ac6b65ad868fee6d80f320da4232/" + file);

    /// <summary>
    /// sherpa-onnx's Parakeet export; the named files are a small slice of
    /// that repo.
    /// </summary>
    private const string ParakeetRepo = "csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8";

    public static readonly Bundle Parakeet = new(
        "Parakeet", "parakeet-tdt-0.6b-v3-int8",
        new[]
        {
            ("encoder.int8.onnx", Hf(ParakeetRepo, "encoder.int8.onnx")),
            ("decoder.int8.onnx", Hf(ParakeetRepo, "decoder.int8.onnx")),
            ("joiner.int8.onnx", Hf(ParakeetRepo, "joiner.int8.onnx")),
            ("tokens.txt", Hf(ParakeetRepo, "tokens.txt")),
        },
        670_000_000);

    /// <summary>
    /// "recongition" is the release tag exactly as it is spelt in the URL; the URL has to match it
    /// as it stands.
    /// </summary>
    public static readonly Bundle SpeakerEmbedding = new(
        "Speaker model", "speakers",
        new[] { ("wespeaker_en_voxceleb_resnet34_LM.onnx",
                 new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/" +
                         "speaker-recongition-models/wespeaker_en_voxceleb_resnet34_LM.onnx")) },
        26_530_550);

    /// <summary>
    /// Three bundles share the "speakers" folder; their file names differ, so none overwrites
    /// another.
    /// </summary>
    public static readonly Bundle Segmentation = new(
        "Speaker segmentation", "speakers",
        new[] { ("pyannote-segmentation-3.0.onnx", Hf(
            "csukuangfj/sherpa-onnx-pyannote-segmentation-3-0", "model.onnx")) },
        5_900_000);

    public static readonly Bundle VoiceModel = new(
        "Speaker clustering", "speakers",
        new[]
        {
            ("xvector-transform.json", FluidAudio("xvector-transform.json")),
            ("plda-parameters.json", FluidAudio("plda-parameters.json")),
        },
        267_000);

    /// <summary>
    /// Each of these bundles holds a single file, so index 0 is the model.
    /// </summary>
    public static string EmbeddingPath => SpeakerEmbedding.PathOf(SpeakerEmbedding.Files[0].File);
    public static string SegmentationPath => Segmentation.PathOf(Segmentation.Files[0].File);
}
