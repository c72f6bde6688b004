/*
 * Plain settable data holder; as a record, two filings with equal property values compare equal.
 */
namespace Ixletec.Core;

/// <summary>A customer's Obsidian vault filing.</summary>
public sealed record ObsidianFiling
{
    public string? Customer { get; set; }
    public string? Path { get; set; }
    public string? Digest { get; set; }
    public bool Skipped { get; set; }
}
