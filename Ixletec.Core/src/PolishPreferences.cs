/*
 * Immutable polishing settings, a prompt, three email formatting switches and a vocabulary, each
 * with a default when not initialized.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixletec.Core;

public sealed record PolishPreferences
{
    public string Prompt { get; init; } = "";
    public bool EmailShortParagraphs { get; init; } = false;
    public bool EmailBlankLines { get; init; } = true;
    public bool EmailBullets { get; init; } = true;
    /// <summary>
    /// Constructing a record creates a new default Vocabulary for it.
    /// </summary>
    public Vocabulary Vocabulary { get; init; } = new();
}
