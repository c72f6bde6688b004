using System.Diagnostics;

namespace Ixletec.Core;

/// <summary>
/// Where one dictation's time went: a clock started at construction, with a named mark at the end
/// of each stage. The summary is stored with the dictation and shown as its tooltip.
/// </summary>
public sealed class Stopwatch2
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(string Name, double Ms)> _marks = new();
    private double _last;

    /// <summary>Ends a stage: the time since the previous mark is kept under this name.</summary>
    public void Mark(string name)
    {
        var now = TotalMs;
        _marks.Add((name, now - _last));
        _last = now;
    }

    /// <summary>Milliseconds since the stopwatch was made.</summary>
    public double TotalMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>For example "record 2140 ms · stt 612 ms · polish 903 ms".</summary>
    public string Summary => string.Join(" · ", _marks.Select(m => $"{m.Name} {m.Ms:0} ms"));
}
