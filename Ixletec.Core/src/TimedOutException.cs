namespace Ixletec.Core;

/// <summary>A step that <see cref="Deadline"/> stopped waiting for after its time ran out.</summary>
public sealed class TimedOutException(double seconds, string label)
    : TimeoutException($"{label} did not finish within {seconds:0.#} s");
