using ClaudeWatch.Core.Models;

namespace ClaudeWatch.Core.Providers;

/// <summary>
/// One provider adapter: translates a provider's native hook/
/// statusline payload into the common <see cref="AgentEvent"/>.
/// </summary>
public interface IAgentProvider
{
    /// <summary>
    /// Matches AgentEvent.ProviderId on the events this adapter produces.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Parse a UTF-8 hook-stdin JSON payload. Malformed/unsupported payloads return
    /// false — the caller returns the client default and never breaks the client.
    /// </summary>
    bool TryParseHookPayload(string json, out AgentEvent evt);

    /// <summary>Parse a UTF-8 StatusLine-stdin JSON payload (observation only).
    /// <paramref name="capturedAt"/> is a single clock reading taken by the caller, so the
    /// usage figures and <see cref="AgentEvent.OccurredAt"/> share one clock.</summary>
    bool TryParseStatusPayload(
        string json, DateTimeOffset capturedAt, out AgentEvent evt);
}
