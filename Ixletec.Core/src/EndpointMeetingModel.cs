namespace Ixletec.Core;

/// <summary>
/// The meeting assistant's connection to a model — local or cloud. Its answers may cite the
/// transcript, which is what the assistant is for.
/// </summary>
public sealed class EndpointMeetingModel(CloudEndpoint endpoint, string? token, TimeSpan? timeout = null)
    : IMeetingTextModel
{
    /// <summary>
    /// Three minutes unless the caller says otherwise.
    /// </summary>
    private readonly CloudClient _client = new(endpoint, token, timeout ?? TimeSpan.FromSeconds(180));

    public Task<string> CompleteAsync(string instructions, string input, CancellationToken ct = default)
        => _client.CompleteAsync(instructions + "\n\n" + input, ct);
}
