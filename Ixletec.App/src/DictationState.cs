/*
 * Dictation states as nested sealed records; only Error and Notice carry a message, and record
 * equality compares both type and message.
 */
namespace Ixletec.App;

public abstract record DictationState
{
    public sealed record Idle    : DictationState;
    public sealed record Recording : DictationState;
    public sealed record Transcribing : DictationState;
    public sealed record Polishing    : DictationState;
    public sealed record Error(string Message) : DictationState;
    public sealed record Notice(string Message) : DictationState;
}
