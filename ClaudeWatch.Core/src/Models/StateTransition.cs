namespace ClaudeWatch.Core.Models;

/// <param name="Session">The session after the transition.</param>
/// <param name="From">The state before the transition.</param>
/// <param name="To">The state after the transition.</param>
/// <param name="At">The transition time.</param>
/// <param name="PreviousStateSince">The <see cref="SessionInfo.StateSince"/> value this
/// session had before the transition.</param>
public sealed record StateTransition(
    SessionInfo Session, SessionState From, SessionState To, DateTimeOffset At,
    DateTimeOffset PreviousStateSince);
