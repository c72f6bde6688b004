namespace Ixletec.Core;

/// <summary>
/// One transcript segment's speaker: when it runs, what was said, and who decided it.
/// </summary>
public sealed record AttributedSegment
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public string Speaker { get; set; } = "";
    public AttributionSource Source { get; set; }

    /// <summary>
    /// The parameterless constructor and settable properties let serializers build the record.
    /// </summary>
    public AttributedSegment()
    {
    }

    public AttributedSegment(double start, double end, string text, string speaker, AttributionSource source)
    {
        Start = start;
        End = end;
        Text = text;
        Speaker = speaker;
        Source = source;
    }
}
