using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Ixletec.Core;

/// <summary>The local model catalog and picker helpers, AppSettings.swift.</summary>
public sealed partial class AppSettings : INotifyPropertyChanged
{
    // MARK: Cleanup / summary prompts

    /// <summary>What a meeting's summary is written with: the user's own prompt when
    /// there is one, else the built-in one for the language.</summary>
    public string SummaryInstructions(TranscriptionLanguage language)
        => UsesCustomSummaryPrompt ? SummaryPromptRaw.Trim() : SummaryPrompt.BuiltIn(language);

    /// <summary>A blank prompt, or the built-in text itself, is no custom prompt.</summary>
    public bool UsesCustomSummaryPrompt
    {
        get
        {
            var prompt = SummaryPromptRaw.Trim();
            // Trimmed before comparing, so whitespace alone or the built-in text counts as no
            // custom prompt.
            return prompt.Length > 0 && !SummaryPrompt.IsBuiltIn(prompt);
        }
    }

    // MARK: Local model

    /// <summary>Settings.swift.</summary>
    public IReadOnlyList<LocalLLM> TextModelCatalog => LocalLLM.Catalog.Concat(CustomTextModels).ToList();

    /// <summary>The chosen text model's full record, or null while cleanup and
    /// notes stay on the cloud endpoint. AppSettings.swift localModel.</summary>
    public LocalLLM? LocalModel
        => TextModelCatalog.FirstOrDefault(m => m.Id == LocalModelId);

    /// <summary>Not <see cref="SettingsModels.WhisperLargeV3Turbo"/> for the parakeet pick: the setting
    /// holds "parakeet-ultra" and Parakeet/Resolve.cs chooses the backend, so
    /// there is no whisper file to point at. Using the literal here routed
    /// launch verification, the model picker and all three file readers to a
    /// name nothing reads — the tile never went green and Delete was a no-op.</summary>
    public string EffectiveDictationModelFile => Resolve(DictationModelRaw);
    /// <summary>
    /// Resolved on every read, so it follows the files on disk and the current language.
    /// </summary>
    public string EffectiveMeetingModelFile => Resolve(MeetingModelRaw);

    string Resolve(string chosen)
    {
        // Translated here, not once at the point of use, because the callers reach
        // for a FILE: RealModelDownload's launch verification and the model picker
        // are each told what is installed, and an untranslated id read "not
        // installed" on both — which downloaded a second copy of the model and
        // put up the card saying nothing could be downloaded.
        var file = chosen == ParakeetModelId ? "ggml-large-v3-turbo.bin" : chosen;

        // MULTILINGUAL.md: a .en Whisper model emits English whatever is spoken, so a model still
        // resolving its language must not be handed for a language it cannot produce — fold back
        // to the multilingual one.
        if (Language.RequiresMultilingualModel() && file.Contains(".en."))
        {
            // Checked before the file exists, so a .en pick falls back even when that file is
            // installed.
            return "ggml-small.bin";
        }

        // Any pick whose file is missing falls to ggml-small.bin.
        return File.Exists(Path.Combine(Paths.Models, file)) ? file : "ggml-small.bin";
    }

    // MARK: Model files on disk

    public bool IsDownloaded(string fileName) => File.Exists(Path.Combine(Paths.Models, fileName));

    /// <summary>AppSettings.swift modelURL.</summary>
    public string ModelPath(string fileName) => Path.Combine(Paths.Models, fileName);
}
