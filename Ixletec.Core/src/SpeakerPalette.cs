namespace Ixletec.Core;

/// <summary>
/// Colours are not part of the core: it only assigns each speaker name a
/// stable slot, and the palette itself belongs to each app.
/// </summary>
public static class SpeakerPalette
{
    public const int SlotCount = 7;

    /// <summary>A multiply-by-31 hash over the speaker name, kept to 24 bits.</summary>
    public static int Slot(string speaker)
    {
        var hash = 0;
        // Runes: a character outside the BMP is UTF-16-encoded as two code units,
        // and hashing through char would then count it as two characters.
        foreach (var r in speaker.EnumerateRunes()) hash = unchecked(hash * 31 + r.Value) & 0x00FFFFFF;
        return hash % SlotCount;
    }
}
