namespace Ixletec.Core;

/// <summary>One word of a segment with the times it starts and ends.</summary>
public readonly record struct TimedWord(string Text, double Start, double End);
