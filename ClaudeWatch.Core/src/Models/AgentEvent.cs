namespace ClaudeWatch.Core.Models;

/// <summary>Normalized event a provider adapter produces.</summary>
public sealed class AgentEvent
{
    /// <summary>
    /// Empty string rather than null by default, so consumers can key on these without null checks.
    /// </summary>
    public string ProviderId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public AgentEventKind Kind { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    public string? Cwd { get; init; }

    /// <summary>Candidate local display title for this event. The core only uses it when
    /// <see cref="DisplayNameSource"/> is stronger than the stored session title.</summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Compared against the stored session's source; only a stronger value lets DisplayName replace
    /// the current title.
    /// </summary>
    public DisplayNameSource DisplayNameSource { get; init; }
    public string? Message { get; init; }
    public string? ErrorType { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// Null when the adapter could not tell which host process or window owns the session.
    /// </summary>
    public int? HostProcessId { get; init; }
    public long? HostWindowHandle { get; init; }

    /// <summary>Aggregate quota figures carried by a StatusLine payload. Null when
    /// absent.</summary>
    public UsageInfo? Usage { get; init; }

    /// <summary>True when this Stop fires from inside a subagent sidechain
    /// (<c>agent_id</c> present). Such a Stop must not end the parent turn.</summary>
    public bool FromSubagent { get; init; }

    /// <summary>Number of running subagents reported with this event, if known.</summary>
    public int? RunningSubagentCount { get; init; }

    /// <summary>The observed subagent id for subagent lifecycle events.</summary>
    public string? SubagentId { get; init; }

    /// <summary>Bounded, sanitized progress text used only to decide whether it changed.</summary>
    public string? ProgressFingerprint { get; init; }
}
