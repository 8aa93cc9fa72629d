namespace ClaudeWatch.Core.Models;

/// <summary>Session state.</summary>
public enum SessionState
{
    /// <summary>
    /// Ended is terminal; WaitingApproval, WaitingInput and Error are what WatchSnapshot groups as
    /// needing attention.
    /// </summary>
    Idle,
    Running,
    WaitingInput,
    WaitingApproval,
    Completed,
    Error,
    Ended,
}
