namespace ClaudeWatch.Core.Models;

/// <summary>
/// What the owner publishes for the UI per change — the single
/// source for both the tray menu and the interactive surface.
/// </summary>
public sealed class WatchSnapshot
{
    /// <summary>Sessions that need attention (WaitingApproval, WaitingInput or Error), StateSince
    /// asc.</summary>
    public IReadOnlyList<SessionInfo> Attention { get; init; } = Array.Empty<SessionInfo>();

    /// <summary>Running: informational, StateSince asc.</summary>
    public IReadOnlyList<SessionInfo> Running { get; init; } = Array.Empty<SessionInfo>();

    /// <summary>Number of Attention sessions.</summary>
    public int AttentionCount => Attention.Count;

    /// <summary>Running sessions.</summary>
    public int RunningCount => Running.Count;

    /// <summary>
    /// Idle and Completed sessions merged, StateSince desc; the truncated remainder is exposed
    /// separately via <see cref="WaitingOverflowCount"/> for the standalone overflow notice row.
    /// </summary>
    public IReadOnlyList<SessionInfo> Waiting { get; init; } = Array.Empty<SessionInfo>();

    /// <summary>How many waiting sessions were dropped from <see cref="Waiting"/>; the tray's
    /// overflow notice row ("+N waiting") shows this count. 0 means nothing was dropped.</summary>
    public int WaitingOverflowCount { get; init; }

    /// <summary>Latest aggregate quota (null = never received figures).</summary>
    public UsageInfo? Usage { get; init; }

    /// <summary>Latest Fable window, if any.</summary>
    public UsageWindow? FableUsage { get; init; }
    /// <summary>
    /// Time of the latest usage figures, kept here so the UI can show their age without opening
    /// Usage.
    /// </summary>
    public DateTimeOffset? UsageCapturedAt { get; init; }

    /// <summary>Card state of the latest aggregate usage snapshot.</summary>
    public UsageAvailability UsageAvailability { get; init; }
}
