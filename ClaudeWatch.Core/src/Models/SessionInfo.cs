namespace ClaudeWatch.Core.Models;

/// <summary>Observable truth for one session.</summary>
public sealed class SessionInfo
{
    public string SessionId { get; init; } = string.Empty;
    public string ProviderId { get; init; } = string.Empty;
    /// <summary>
    /// Mutable, unlike the identity fields, because a stronger name source may replace it later.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Provenance of <see cref="DisplayName"/>. Preferred names (cwd and stronger)
    /// survive a refresh from a weaker source such as session_id.</summary>
    public DisplayNameSource DisplayNameSource { get; set; } = DisplayNameSource.SessionId;

    public string? Cwd { get; set; }
    /// <summary>
    /// StateSince changes together with State; StateTransition records the prior value as
    /// PreviousStateSince.
    /// </summary>
    public SessionState State { get; set; }
    public DateTimeOffset StateSince { get; set; }
    /// <summary>
    /// Fixed at first sight of the session, while LastEventAt advances with every event.
    /// </summary>
    public DateTimeOffset RegisteredAt { get; init; }
    public DateTimeOffset LastEventAt { get; set; }
    public string? LastMessage { get; set; }
    public string? ErrorType { get; set; }
    public string? Model { get; set; }
    public int? HostProcessId { get; set; }
    /// <summary>
    /// Stored as long so a 64-bit window handle fits without truncation.
    /// </summary>
    public long? HostWindowHandle { get; set; }

    /// <summary>True once this session has received a real UserPromptSubmit event.
    /// Used only for neutral ordering of idle sessions.</summary>
    public bool HasUserPrompt { get; set; }

    /// <summary>Time of the latest real UserPromptSubmit event, if observed.</summary>
    public DateTimeOffset? LastPromptAt { get; set; }

    /// <summary>Latest live progress marker while Running; seeded at turn start.</summary>
    public DateTimeOffset? LastProgressAt { get; set; }

    /// <summary>Bounded, sanitized text used only to avoid signaling unchanged progress.</summary>
    public string? ProgressFingerprint { get; set; }

    /// <summary>Concurrently observed main-session subagents, distinct by id.</summary>
    public HashSet<string> RunningSubagentIds { get; } = new(StringComparer.Ordinal);

    /// <summary>Owner-local deadline used to confirm a main-thread Stop. A later Stop supersedes
    /// it; any non-idle main-thread activity clears it.</summary>
    public DateTimeOffset? CompletionDeferredAt { get; set; }
}
