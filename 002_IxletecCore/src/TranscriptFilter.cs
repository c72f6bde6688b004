namespace Ixletec.Core;

/// <summary>
/// Auto comes first, so it is the default(TranscriptionLanguage) value.
/// </summary>
public enum TranscriptionLanguage
{
    Auto,
    English,
    German
}

/// <summary>
/// Provisional comes first and is the default value.
/// </summary>
public enum TurnState
{
    Provisional,
    Final
}

/// <summary>
/// None comes first and is the default value.
/// </summary>
public enum VerbatimSupport
{
    None,
    Native
}
