namespace ClaudeWatch.Core.Models;

/// <summary>
/// Tells the usage card why figures are absent or stale, as distinct from merely old.
/// </summary>
public enum UsageAvailability
{
    /// <summary>Never received figures in this Owner's lifetime.</summary>
    NeverReceived,

    /// <summary>Figures are currently meaningful.</summary>
    Available,

    /// <summary>The five-hour rolling window elapsed since the last figures.</summary>
    WindowReset,

    /// <summary>The usage source is no longer delivering figures — stale figures.</summary>
    SourceLost,

    /// <summary>Latest payload has no readable five_hour.used_percentage/resets_at or seven_day.used_percentage/resets_at.</summary>
    WindowMissing,
}
