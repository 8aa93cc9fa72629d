namespace ClaudeWatch.Core.Models;

/// <summary>
/// Aggregate Claude usage carried by a StatusLine payload: the five-hour and seven-day
/// <c>rate_limits</c> windows and the optional Fable window (<c>fable_usage</c> or
/// <c>rate_limits.fable</c>).
/// </summary>
public sealed class UsageInfo
{
    /// <summary>rate_limits.five_hour.used_percentage (0–100, as reported). Null when the
    /// payload carried no five-hour window.</summary>
    public double? FiveHourUsedPercent { get; init; }

    /// <summary>rate_limits.five_hour.resets_at. Null together with
    /// <see cref="FiveHourUsedPercent"/>.</summary>
    public DateTimeOffset? FiveHourResetsAt { get; init; }

    /// <summary>rate_limits.seven_day.used_percentage.</summary>
    public double SevenDayUsedPercent { get; init; }

    /// <summary>rate_limits.seven_day.resets_at.</summary>
    public DateTimeOffset? SevenDayResetsAt { get; init; }

    /// <summary>fable_usage | rate_limits.fable — the independently-windowed Fable plan
    /// consumption. Null when absent or incomplete.</summary>
    public UsageWindow? FableUsage { get; init; }

    /// <summary>The moment the Owner received this event, for the UI's low-rate age display.</summary>
    public DateTimeOffset CapturedAt { get; init; }

    /// <summary>Which mechanism produced this: StatusLine push or the CLI fallback.</summary>
    public UsageSource Source { get; init; }
}
