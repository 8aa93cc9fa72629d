/*
 * Kinds of normalized agent events; explicit numbers keep each kind's value fixed even if members
 * are reordered.
 */
namespace ClaudeWatch.Core.Models;

/// <summary>Kind of a normalized <see cref="AgentEvent"/>.</summary>
public enum AgentEventKind
{
    SessionStarted = 0,
    PromptSubmitted = 1,
    TurnCompleted = 2,
    TurnFailed = 3,
    NeedsApproval = 4,
    NeedsInput = 5,
    Heartbeat = 6,
    ProgressObserved = 7,
    SubagentCompleted = 8,
    SubagentStarted = 9,
    SessionEnded = 10,
    Unknown = 11,
}
