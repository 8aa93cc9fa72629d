using ClaudeWatch.Core.Models;

namespace ClaudeWatch.Core.Sessions;

/// <summary>
/// Pure state transition table: current state plus an event kind yields the next state. Instance
/// reconciliation (i.e. choosing WHICH event to feed) happens in <see cref="SessionRegistry"/>;
/// this class stays side-effect free and trivially unit-testable.
///
/// Design rules enforced here:
///   • Heartbeat / status-line data never downgrades a living state, so an IDE-side session going
///     quiet (terminal starved its status line) cannot fake an "ended".
///   • <see cref="AgentEventKind.Unknown"/> leaves the state unchanged — callers should gate it.
///   • SessionStarted does NOT reset an already-living state: Claude Code fires SessionStart on
///     --resume/--continue and after /clear or /compact, and a same-id resume must not flip a busy
///     session to Idle before the resumed turn's first hint.
/// </summary>
public static class SessionStateMachine
{
    /// <summary>
    /// Every state accepts every event and the result is always a defined state; no combination
    /// throws. Feeding the same event twice gives the same state as feeding it once.
    /// </summary>
    public static SessionState Next(SessionState current, AgentEventKind kind)
    {
        // Ended is terminal for the approval, input, completed and failed events, so a late hook
        // after SessionEnd cannot revive a dead session. Only SessionStarted, ProgressObserved and
        // Heartbeat lead out of Ended, and PromptSubmitted leads out of it straight to Running.
        return kind switch
        {
            AgentEventKind.SessionStarted => current is SessionState.Idle or SessionState.Ended
                ? SessionState.Idle
                : current,

            AgentEventKind.PromptSubmitted => SessionState.Running,

            // Activity after a waiting or completed state shows the session is working again.
            // Ended returns to Idle; every other state stays as it is.
            AgentEventKind.ProgressObserved => current switch
            {
                SessionState.WaitingInput or SessionState.WaitingApproval => SessionState.Running,
                SessionState.Completed => SessionState.Running,
                SessionState.Ended => SessionState.Idle,
                _ => current,
            },

            // Like progress, a heartbeat proves the tui is alive — it brings an Ended session back
            // to Idle (a missed SessionStart, e.g. agent viewer opened after launch, would
            // otherwise leave the session stuck on "dead").
            AgentEventKind.Heartbeat => current == SessionState.Ended ? SessionState.Idle : current,

            AgentEventKind.NeedsApproval => current == SessionState.Ended ? current : SessionState.WaitingApproval,
            AgentEventKind.NeedsInput => current == SessionState.Ended ? current : SessionState.WaitingInput,
            AgentEventKind.TurnCompleted => current == SessionState.Ended ? current : SessionState.Completed,
            AgentEventKind.TurnFailed => current == SessionState.Ended ? current : SessionState.Error,

            // A subagent event must not move the session itself: a subagent start says nothing
            // about the session becoming busy, and a subagent stop says nothing about the session
            // having completed.
            AgentEventKind.SubagentStarted => current,
            AgentEventKind.SubagentCompleted => current,

            AgentEventKind.SessionEnded => SessionState.Ended,

            _ => current,
        };
    }
}
