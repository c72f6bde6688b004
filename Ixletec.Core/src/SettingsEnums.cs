/*
 * Extension methods turn summary, polish and hotkey enum values into user-facing labels and a
 * short stored string, each through a switch whose discard arm catches every value not listed.
 */
namespace Ixletec.Core;

public static class SettingsEnums
{
    public static string DisplayName(this SummaryBackend b) => b switch
    {
        SummaryBackend.Endpoint => "An endpoint you configure",
        _ => "No summary — transcript only",
    };

    /// <summary>
    /// Only Endpoint maps to "endpoint"; every other value, including an undefined cast integer,
    /// yields "rules".
    /// </summary>
    public static string Raw(this PolishBackendKind k) => k switch
    {
        PolishBackendKind.Endpoint => "endpoint",
        _ => "rules",
    };

    public static string DisplayName(this PolishBackendKind k) => k switch
    {
        PolishBackendKind.Endpoint => "Language model — rewrites and formats",
        _ => "Whisper only — no polishing",
    };

    public static string DisplayName(this HotkeyTrigger t) => t switch
    {
        HotkeyTrigger.RightControl => "Right Ctrl",
        HotkeyTrigger.RightAlt => "Right Alt (AltGr)",
        HotkeyTrigger.CtrlWin => "Ctrl + Windows",
        _ => "Scroll Lock",
    };

    /// <summary>
    /// Compact form of the hotkey label; unmatched values fall back to Scroll Lock, as in
    /// DisplayName.
    /// </summary>
    public static string Symbol(this HotkeyTrigger t) => t switch
    {
        HotkeyTrigger.RightControl => "Ctrl",
        HotkeyTrigger.RightAlt => "AltGr",
        HotkeyTrigger.CtrlWin => "Ctrl+Win",
        _ => "ScrLk",
    };
}
