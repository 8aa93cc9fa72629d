namespace ClaudeWatch.Core.Providers;

/// <summary>Why parsing a CLI usage JSON result failed. None only when the parse
/// succeeded.</summary>
public enum UsageParseFailure
{
    /// <summary>
    /// None only on success; every other value names the first check that failed.
    /// </summary>
    None,
    EmptyOutput,
    ErrorFlag,
    NotSlashCommand,
    MalformedJson,
    SubscriptionUsageUnavailable,
    FiveHourLineMissing,
    FiveHourResetsUnreadable,
}
