using Ixletec.Core;

namespace Ixletec.App;

/// <summary>Small text formatting shared by the screens.</summary>
public static class Format
{
    /// <summary>A size as the person reads it: megabytes, a gigabyte and one decimal once it counts.</summary>
    public static string Bytes(long bytes) => bytes >= 1_000_000_000
        ? $"{bytes / 1e9:0.0} GB"
        : bytes >= 1_000_000
            ? $"{bytes / 1e6:0} MB"
            : $"{bytes / 1e3:0} KB";

    /// <summary>A length as a clock: the one the transcript export uses.</summary>
    public static string Duration(double seconds) => TranscriptExporter.Timestamp(seconds);
}
